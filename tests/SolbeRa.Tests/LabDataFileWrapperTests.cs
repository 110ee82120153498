/*
 * Exercises LabDataFileWrapper and the LabFileParser program against LAB files that LabFile builds
 * byte by byte, either written into a per-test temporary folder or packed into a zip archive. Each
 * test writes its own file and opens it through a wrapper constructor. It then asserts on the
 * parsed date, spectrum, diagnostics or header values, or on the exception raised for malformed
 * input. RunProgram drives the console program in-process by swapping the console writers and
 * culture around a reflective call to its entry point.
 */
using SolbeRa.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace SolbeRa.Tests
{
    public class LabDataFileWrapperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own empty
        /// temporary folder, which Dispose deletes recursively along with every file written there.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Runs the LabFileParser entry point inside this process and returns the text it wrote to
        /// standard output and standard error.
        /// </summary>
        private static (string Out, string Error) RunProgram(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var (oldOut, oldError, oldCulture) = (Console.Out, Console.Error, CultureInfo.CurrentCulture);
            Console.SetOut(output);
            Console.SetError(error);
            // German culture uses a comma as the decimal separator, so the JSON parse of the
            // output would break if the program formatted numbers with the current culture.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                // The argument array is wrapped in an object array because Invoke takes one
                // element per parameter of Main.
                Assembly.Load("LabFileParser").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally means a program that throws does not leave later tests
                // writing into these StringWriters or running under German culture.
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                CultureInfo.CurrentCulture = oldCulture;
            }
            return (output.ToString(), error.ToString());
        }

        [Fact]
        public void ProgramPrintsSpectrumAndHeaderValuesAsJson()
        {
            var path = LabFile.Write(_folder, LabFile.Sections());

            var json = JsonDocument.Parse(RunProgram(path).Out).RootElement;

            Assert.Equal(LabFile.Sbeam, json.GetProperty("powerSpectrum").EnumerateArray().Select(o => o.GetSingle()));
            Assert.Equal(LabFile.Freq[0], json.GetProperty("frequency").GetDouble());
            Assert.Equal(21.5, json.GetProperty("temperature").GetDouble());
            Assert.Equal(3.25, json.GetProperty("maxSpectrometer").GetDouble());
            Assert.Equal(0.75, json.GetProperty("maxSignalStrength").GetDouble());
            Assert.Equal(1013.0, json.GetProperty("pressure").GetDouble());
            // Unlike the numbers, the date is expected as text formatted with the German culture.
            Assert.Equal(new LabDataFileWrapper(path).DateCreatedFromFile.ToString(CultureInfo.GetCultureInfo("de-DE")), json.GetProperty("dateTime").GetString());

            // A NaN spectrum value and a NaN frequency must come out as JSON null, since JSON has
            // no NaN token.
            var notNumbers = LabFile.Write(_folder, LabFile.Sections(LabFile.Seconds, new[] { float.NaN }, new[] { double.NaN }));
            json = JsonDocument.Parse(RunProgram(notNumbers).Out).RootElement;
            Assert.Equal(JsonValueKind.Null, json.GetProperty("powerSpectrum")[0].ValueKind);
            Assert.Equal(JsonValueKind.Null, json.GetProperty("frequency").ValueKind);
        }

        [Fact]
        public void ProgramWithoutArgumentWritesUsage()
        {
            var (output, error) = RunProgram();

            Assert.Equal("", output);
            // Usage text goes only to standard error, leaving standard output empty.
            Assert.StartsWith("Requires", error);
        }

        [Fact]
        public void DateIsSecondsSince1904InLocalTime()
        {
            var path = LabFile.Write(_folder, LabFile.Sections());

            var lab = new LabDataFileWrapper(path);

            // Seconds count from midnight on 1 January 1904 UTC and are compared after conversion
            // to local time; ToString must match the general date-time pattern of the current
            // culture.
            var expected = LabFile.Date(LabFile.Seconds);
            Assert.Equal(expected, lab.DateCreatedFromFile);
            Assert.Equal(expected.ToString("G"), lab.ToString());
            Assert.Equal(Path.GetFileName(path), lab.Filename);
        }

        [Fact]
        public void ConstructorRefusesMissingDateAndBadPaths()
        {
            // Skip(3) drops the FILE-DATE-TIME marker, its int and its seconds, so the file starts
            // at the sbeam marker.
            var noDate = LabFile.Write(_folder, LabFile.Sections().Skip(3).ToArray());

            Assert.Equal("can't find file-date-time section", Assert.Throws<Exception>(() => new LabDataFileWrapper(noDate)).Message);
            Assert.Throws<ArgumentException>(() => new LabDataFileWrapper(""));
            Assert.Throws<ArgumentException>(() => new LabDataFileWrapper(Path.Combine(_folder, "missing.LAB")));
        }

        [Fact]
        public void SbeamFloatsGivesTheWrittenSpectrum()
        {
            var lab = new LabDataFileWrapper(LabFile.Write(_folder, LabFile.Sections()));

            Assert.Equal(LabFile.Sbeam, lab.SbeamFloats);
        }

        [Fact]
        public void SbeamCountPastTheFileIsRefused()
        {
            // The sbeam count claims 1000 floats (4000 bytes) while only one float follows; ToList
            // forces the sequence to be read so the size check fires.
            var lab = new LabDataFileWrapper(LabFile.Write(_folder, "FILE-DATE-TIME", 0, LabFile.Seconds, "sbeam", new byte[20], 1000, 1f));

            Assert.Equal("section length exceeds file size", Assert.Throws<Exception>(() => lab.SbeamFloats.ToList()).Message);
        }

        [Fact]
        public void DiagnosticsGiveTheWrittenValuesInOrderAndStayCached()
        {
            var path = LabFile.Write(_folder, LabFile.Sections());
            var lab = new LabDataFileWrapper(path);

            // Cache must load everything the properties need, because the file is deleted before
            // any of them is read.
            lab.Cache();
            File.Delete(path);

            // The 18 diagnostics map, in this order, to consecutive doubles of the FREQ section,
            // so they should read 0.5, 1.5, and so on up to 17.5.
            Assert.Equal(LabFile.Freq, new[]
            {
                lab.IgramPP, lab.IgramDC, lab.LaserPP, lab.LaserDC, lab.SingleBeamAt900, lab.SingleBeamAt2500,
                lab.SignalToNoiseAt2500, lab.CenterBurstLocation, lab.DetectorTemperature, lab.LaserFrequency,
                lab.HardDriveSpace, lab.Flow, lab.GasCellTemperature, lab.Pressure, lab.OpticsTemperature,
                lab.BadScanCounter, lab.StirlingStandby, lab.StirlingCold
            });
            Assert.Equal(LabFile.Sbeam, lab.SbeamFloats);
        }

        [Fact]
        public void DiagnosticsPastAShortFreqSectionThrow()
        {
            // Only the first 14 FREQ doubles are written: Pressure is the 14th diagnostic (index
            // 13) and still readable, while OpticsTemperature at index 14 falls past the array.
            var lab = new LabDataFileWrapper(LabFile.Write(_folder, LabFile.Sections(LabFile.Seconds, LabFile.Sbeam, LabFile.Freq.Take(14).ToArray())));

            Assert.Equal(LabFile.Freq[13], lab.Pressure);
            Assert.Throws<IndexOutOfRangeException>(() => lab.OpticsTemperature);
        }

        [Fact]
        public void GetMaxHeaderValueReadsTheDoubleAfterTheHeader()
        {
            var lab = new LabDataFileWrapper(LabFile.Write(_folder, LabFile.Sections()));

            // Each header marker is followed by a four-byte int and then the big-endian double
            // that is returned; a marker absent from the file throws.
            Assert.Equal(3.25, lab.GetMaxHeaderValue("MAX.SPECTROMETER"));
            Assert.Throws<Exception>(() => lab.GetMaxHeaderValue("HUMIDITY"));
        }

        [Fact]
        public void MarkersAfterTheirFirstLetterOrAPartialCopyAreFound()
        {
            // Each real marker is preceded by a false start sharing its opening letters (FILE-F,
            // s, FRF, TETEMP), so the search must resume correctly after a partial match.
            var lab = new LabDataFileWrapper(LabFile.Write(_folder,
                "FILE-F", "FILE-DATE-TIME", 0, LabFile.Seconds, "s", "sbeam", new byte[20], 1, 2f, "FRF", "FREQ", 1, 4.5, "TETEMP", 0, 21.5));

            // 3.7e9 seconds is about 117.2 years of 365.25 days, which lands in 2021 after the
            // 1904 epoch.
            Assert.Equal(2021, lab.DateCreatedFromFile.Year);
            Assert.Equal(new[] { 2f }, lab.SbeamFloats);
            Assert.Equal(4.5, lab.IgramPP);
            Assert.Equal(21.5, lab.GetMaxHeaderValue("TEMP"));
        }

        [Fact]
        public void ZipFileYieldsItsLabEntriesOnly()
        {
            var zipPath = Path.Combine(_folder, "files.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // Only a.LAB and dir/b.lab should be returned: the extension match ignores case,
                // c.txt is skipped, and the directory is dropped from Filename.
                foreach (var (name, seconds, sbeam) in new[] { ("a.LAB", 1e9, new[] { 1f }), ("dir/b.lab", 2e9, new[] { 2f, 3f }), ("c.txt", 3e9, new[] { 4f }) })
                {
                    using var entry = zip.CreateEntry(name).Open();
                    entry.Write(LabFile.Bytes(LabFile.Sections(seconds, sbeam, LabFile.Freq)));
                }
            }

            var labs = LabDataFileWrapper.GetLabFilesFromZipFile(zipPath).ToList();

            Assert.Equal(new[] { "a.LAB", "b.lab" }, labs.Select(o => o.Filename));
            Assert.Equal(new[] { LabFile.Date(1e9), LabFile.Date(2e9) }, labs.Select(o => o.DateCreatedFromFile));
            Assert.Equal(new[] { 2f, 3f }, labs[1].SbeamFloats);
            // An entry name not present in the archive is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new LabDataFileWrapper("d.LAB", zipPath));
        }

#pragma warning disable CS0612
        /// <summary>
        /// CS0612 warnings are silenced around this test because it deliberately uses obsolete
        /// members.
        /// </summary>
        [Fact]
        public void ObsoleteConstructorKeepsTheGivenSbeamValues()
        {
            var values = new List<double> { 1.5, 2.5 };

            var lab = new LabDataFileWrapper(LabFile.Write(_folder, LabFile.Sections()), values);

            // The obsolete constructor keeps the given list as SbeamValues along with its count,
            // and DateCreated mirrors DateCreatedFromFile.
            Assert.Equal(values, lab.SbeamValues);
            Assert.Equal(2, lab.SbeamValueCount);
            Assert.Equal(lab.DateCreatedFromFile, lab.DateCreated);
        }
#pragma warning restore CS0612
    }
}
