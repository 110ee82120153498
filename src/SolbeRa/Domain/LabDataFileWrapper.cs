/*
 * Reads a binary .LAB file, either on disk or as an entry inside a zip archive, by scanning the
 * raw bytes for ASCII section markers and decoding the big-endian numbers that follow them. Every
 * read opens a fresh stream through OpenBackingFile, then FindQuickly positions that stream just
 * past a marker. The date, the sbeam block and the diagnostics block are each read lazily once and
 * kept in fields. Each diagnostics property then decodes one 8-byte slot of that cached block into
 * its own nullable field. GetMaxHeaderValue is not cached and reads the file again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SolbeRa.Domain
{
    public class LabDataFileWrapper
    {
        private readonly string _filePath;
        private readonly string _zipFile;
        /// <summary>
        /// Raw big-endian bytes, left unset until the Diagnostics and SbeamData getters first load
        /// them.
        /// </summary>
        private byte[] _diagnostics;
        private byte[] _sbeamData;

        /// <summary>
        /// Each nullable field caches one decoded diagnostics slot, and null means the slot has not
        /// been read yet.
        /// </summary>
        private double? _igramPP;
        private double? _igramDC;
        private double? _laserPP;
        private double? _laserDC;
        private double? _singleBeam900;
        private double? _singleBeam2500;
        private double? _signalToNoise2500;
        private double? _centerBurstLocation;
        private double? _detectorTemperature;
        private double? _laserFrequency;
        private double? _hardDriveSpace;
        private double? _flow;
        private double? _gasCellTemperature;
        private double? _pressure;
        private double? _opticsTemperature;
        private double? _badScanCounter;
        private double? _stirlingStandby;
        private double? _stirlingCold;
        private DateTime? _dateCreatedFromFile;

        public LabDataFileWrapper(string filePath, string zipFile = null)
        {
            _filePath = filePath;
            _zipFile = zipFile;

            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("path to file is null", nameof(filePath));
            // With a zip, filePath names an entry inside the archive, not a path on disk.
            if (_zipFile == null && !File.Exists(filePath))
                throw new ArgumentException($"LAB file does not exist: {filePath}", nameof(filePath));
            if (_zipFile != null)
            {
                using (var archive = ZipFile.OpenRead(_zipFile))
                {
                    // The entry must match filePath exactly by its full name, with an ordinal,
                    // case-sensitive comparison.
                    if (!archive.Entries.Any(o => o.FullName.Equals(filePath)))
                        throw new ArgumentException($"LAB file does not exist {filePath} in {zipFile}");
                }
            }

            // Reading the date here forces the FILE-DATE-TIME lookup, so a file without that
            // marker fails at construction.
            if (DateCreatedFromFile <= DateTime.MinValue) throw new Exception("Date seems to be wrong in file");
        }

        [Obsolete]
        public LabDataFileWrapper(string filePath, List<double> sbeamFloats)
            : this(filePath)
        {
            SbeamValues = sbeamFloats;
        }

        public DateTime DateCreatedFromFile
        {
            get
            {
                if (!_dateCreatedFromFile.HasValue)
                {
                    using (var stream = OpenBackingFile())
                    {
                        if (!FindQuickly(stream, "FILE-DATE-TIME"))
                            throw new Exception("can't find file-date-time section");
                        // After the marker there are 4 bytes to skip, then a big-endian double
                        // counting seconds from the epoch in the code. For example, 86400 lands
                        // one day later; the result is then converted to local time.
                        stream.Seek(4L, SeekOrigin.Current);
                        var seconds = GetDoubleFromStream(stream);
                        _dateCreatedFromFile =
                            new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
                    }
                }

                return _dateCreatedFromFile.Value;
            }
        }

        public IEnumerable<float> SbeamFloats
        {
            get
            {
                var bytes = SbeamData;

                for (var i = 0; i < SbeamData.Length; i += 4)
                {
                    // The file stores floats big-endian, so each group of 4 bytes is reversed
                    // before BitConverter decodes it on a little-endian host. The length is always
                    // count*4, so i+3 stays in range.
                    yield return BitConverter.ToSingle(new[] { bytes[i + 3], bytes[i + 2], bytes[i + 1], bytes[i] }, 0);
                }
            }
        }

        private byte[] SbeamData
        {
            get
            {
                if (_sbeamData == null)
                {
                    using (var stream = OpenBackingFile())
                    {
                        if (!FindQuickly(stream, "sbeam"))
                            throw new Exception("can't find sbeam section");
                        // The sbeam layout is 20 bytes to skip, then a 4-byte element count, then
                        // count 4-byte floats.
                        stream.Seek(20L, SeekOrigin.Current);
                        var count = GetCountFromStream(stream, 4);
                        _sbeamData = new byte[count * 4];
                        stream.Read(_sbeamData, 0, count * 4);
                    }
                }

                return _sbeamData;
            }
        }

        private byte[] Diagnostics
        {
            get
            {
                if (_diagnostics == null)
                {
                    using (var stream = OpenBackingFile())
                    {
                        // The diagnostics count follows "FREQ" directly. Because
                        // GetMaxHeaderValue("FREQ") skips those 4 count bytes and reads 8, it
                        // decodes the same bytes as slot 0.
                        if (!FindQuickly(stream, "FREQ"))
                            throw new Exception("can't find diagnostics section");
                        var count = GetCountFromStream(stream, 8);
                        _diagnostics = new byte[count * 8];
                        stream.Read(_diagnostics, 0, count * 8);
                    }
                }

                return _diagnostics;
            }
        }

        public string Filename => Path.GetFileName(_filePath);

        [Obsolete]
        public DateTime DateCreated
        {
            get => DateCreatedFromFile;
            private set => _dateCreatedFromFile = value;
        }

        [Obsolete]
        public int SbeamValueCount => SbeamValues != null ? SbeamValues.Count() : 0;

        [Obsolete]
        public List<double> SbeamValues { get; private set; }

        /// <summary>
        /// Slot n occupies bytes n*8 to n*8+7 of the block. For example, Pressure at slot 13 reads
        /// bytes 104 to 111.
        /// </summary>
        public double IgramPP => GetValueFromDiagnostics(ref _igramPP, 0);

        public double IgramDC => GetValueFromDiagnostics(ref _igramDC, 1);

        public double LaserPP => GetValueFromDiagnostics(ref _laserPP, 2);

        public double LaserDC => GetValueFromDiagnostics(ref _laserDC, 3);

        public double SingleBeamAt900 => GetValueFromDiagnostics(ref _singleBeam900, 4);

        public double SingleBeamAt2500 => GetValueFromDiagnostics(ref _singleBeam2500, 5);

        public double SignalToNoiseAt2500 => GetValueFromDiagnostics(ref _signalToNoise2500, 6);

        public double CenterBurstLocation => GetValueFromDiagnostics(ref _centerBurstLocation, 7);

        public double DetectorTemperature => GetValueFromDiagnostics(ref _detectorTemperature, 8);

        public double LaserFrequency => GetValueFromDiagnostics(ref _laserFrequency, 9);

        public double HardDriveSpace => GetValueFromDiagnostics(ref _hardDriveSpace, 10);

        public double Flow => GetValueFromDiagnostics(ref _flow, 11);

        public double GasCellTemperature => GetValueFromDiagnostics(ref _gasCellTemperature, 12);

        public double Pressure => GetValueFromDiagnostics(ref _pressure, 13);

        public double OpticsTemperature => GetValueFromDiagnostics(ref _opticsTemperature, 14);

        public double BadScanCounter => GetValueFromDiagnostics(ref _badScanCounter, 15);

        public double StirlingStandby => GetValueFromDiagnostics(ref _stirlingStandby, 16);

        public double StirlingCold => GetValueFromDiagnostics(ref _stirlingCold, 17);

        /// <summary>
        /// Forces both lazy loads, so later property reads do not reopen the backing file.
        /// </summary>
        public void Cache()
        {
            var diagnostics = Diagnostics;
            var sbeamData = SbeamData;
        }

        /// <summary>
        /// The archive is closed before returning. The wrappers are built only when the result is
        /// enumerated, so each one reopens the zip in its constructor, and enumerating twice
        /// creates new instances.
        /// </summary>
        public static IEnumerable<LabDataFileWrapper> GetLabFilesFromZipFile(string zipFilePath)
        {
            List<string> list;
            using (var zipFile = ZipFile.OpenRead(zipFilePath))
            {
                list = (from p in zipFile.Entries
                        where Path.GetExtension(p.FullName).Equals(".lab", StringComparison.InvariantCultureIgnoreCase)
                        select p.FullName).ToList();
            }
            return from o in list
                   select new LabDataFileWrapper(o, zipFilePath);
        }

        private static int GetIntFromStream(Stream stream)
        {
            var array = new byte[4];
            stream.Read(array, 0, 4);
            return BitConverter.ToInt32(array.Reverse().ToArray(), 0);
        }

        private static int GetCountFromStream(Stream stream, int elementSize)
        {
            var count = GetIntFromStream(stream);
            // The long cast keeps count*elementSize from overflowing int. For example, a count of
            // 1000 with 8-byte elements needs 8000 bytes, and it throws if fewer remain.
            if (count < 0 || (long)count * elementSize > stream.Length - stream.Position)
                throw new Exception("section length exceeds file size");
            return count;
        }

        private static double GetDoubleFromStream(Stream stream)
        {
            var array = new byte[8];
            stream.Read(array, 0, 8);
            return BitConverter.ToDouble(array.Reverse().ToArray(), 0);
        }

        private Stream OpenBackingFile()
        {
            if (_zipFile == null)
            {
                if (!File.Exists(_filePath))
                    throw new Exception($"file has moved: {_filePath}");

                return File.OpenRead(_filePath);
            }
            // FindQuickly and the Seek calls need a seekable stream, so the whole entry is copied
            // into a MemoryStream. The loop repeats Read because one call may return fewer bytes
            // than asked.
            using (var zipFile = ZipFile.OpenRead(_zipFile))
            {
                var entry = zipFile.GetEntry(_filePath);
                var array = new byte[entry.Length];
                using (var stream = entry.Open())
                {
                    var read = 0;
                    int count;
                    while (read < array.Length && (count = stream.Read(array, read, array.Length - read)) > 0)
                        read += count;
                }
                return new MemoryStream(array);
            }
        }

        private static double GetDoubleFromArray(ICollection<byte> data, int place)
        {
            // This guarantees the slot's 8 bytes lie inside the block. For example, 18 slots make
            // 144 bytes, exactly what slot 17 needs.
            if (data.Count < (place + 1) * 8) throw new IndexOutOfRangeException();
            var values = data.Skip(place * 8);
            var value = values.Take(8);
            return BitConverter.ToDouble(value.Reverse().ToArray(), 0);
        }

        /// <summary>
        /// Passing the property's own backing field by ref lets the first call store the decoded
        /// value there.
        /// </summary>
        private double GetValueFromDiagnostics(ref double? value, int place)
        {
            if (!value.HasValue)
                value = GetDoubleFromArray(Diagnostics, place);
            return value.GetValueOrDefault();
        }

        public override string ToString()
        {
            return DateCreatedFromFile.ToString("G");
        }

        public double GetMaxHeaderValue(string header)
        {
            using (var stream = OpenBackingFile())
            {
                if (!FindQuickly(stream, header))
                    throw new Exception($"can't find {header} section");
                // Like the date, the value sits 4 bytes after the marker, as a big-endian double.
                stream.Seek(4L, SeekOrigin.Current);
                var array = new byte[8];
                stream.Read(array, 0, 8);
                return BitConverter.ToDouble(array.Reverse().ToArray(), 0);
            }
        }

        /// <summary>
        /// Leaves the stream positioned just after the match. On a mismatch the search resumes one
        /// byte after where that attempt began. At end of stream ReadByte returns -1, which ends
        /// the loop with false.
        /// </summary>
        private static bool FindQuickly(Stream stream, IEnumerable<char> header)
        {
            // Starting at 0 rather than -1 guarantees at least one search attempt.
            var lastByte = 0;
            var found = false;
            while (!found && lastByte != -1)
            {
                var start = stream.Position;
                foreach (var c in header)
                {
                    // Each char is compared with a raw byte value, so only headers whose
                    // characters are below 256 can match.
                    if ((lastByte = stream.ReadByte()) != c)
                    {
                        found = false;
                        // Restarting one byte after the attempt's start finds overlapping matches.
                        // For example, with "FREQ" in "FFREQ" the first attempt fails at the
                        // second F, and the retry from position 1 succeeds.
                        stream.Position = start + 1;
                        break;
                    }
                    found = true;
                }
            }
            return found;
        }
    }
}
