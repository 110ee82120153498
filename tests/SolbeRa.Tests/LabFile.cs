/*
 * Builds LAB file contents in memory from a sequence of parts and writes them to uniquely named
 * files. Sections supplies a standard layout, which the tests vary by passing other seconds,
 * spectra or frequency arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolbeRa.Tests
{
    /// <summary>
    /// Writes LAB files from values: strings as ASCII markers, byte arrays as they are, and ints,
    /// floats and doubles big-endian.
    /// </summary>
    internal static class LabFile
    {
        /// <summary>
        /// Default timestamp, in seconds after the 1904 epoch that Date uses.
        /// </summary>
        public const double Seconds = 3.7e9;
        public static readonly float[] Sbeam = { 1.5f, -2.25f, 3f };
        /// <summary>
        /// Eighteen doubles from 0.5 to 17.5, one per diagnostic property, so each position is
        /// recognisable.
        /// </summary>
        public static readonly double[] Freq = Enumerable.Range(0, 18).Select(i => i + 0.5).ToArray();

        /// <summary>
        /// Layout: date marker, int 0 and seconds; sbeam marker, 20 filler bytes, float count and
        /// floats; FREQ marker, count and doubles; then four header markers, each followed by int 0
        /// and a double.
        /// </summary>
        public static object[] Sections(double seconds, float[] sbeam, double[] freq) =>
            new object[] { "FILE-DATE-TIME", 0, seconds, "sbeam", new byte[20], sbeam.Length }
                .Concat(sbeam.Cast<object>())
                .Concat(new object[] { "FREQ", freq.Length })
                .Concat(freq.Cast<object>())
                .Concat(new object[] { "TEMP", 0, 21.5, "MAX.SPECTROMETER", 0, 3.25, "STRENGTH", 0, 0.75, "PRESS", 0, 1013.0 })
                .ToArray();

        public static object[] Sections() => Sections(Seconds, Sbeam, Freq);

        public static DateTime Date(double seconds) =>
            new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();

        public static byte[] Bytes(params object[] parts)
        {
            var bytes = new List<byte>();
            foreach (var part in parts)
            {
                switch (part)
                {
                    case string s: bytes.AddRange(Encoding.ASCII.GetBytes(s)); break;
                    case byte[] b: bytes.AddRange(b); break;
                    // BitConverter emits host byte order, little-endian on typical .NET hosts, so
                    // reversing gives big-endian; parts of any other type add no bytes.
                    case int i: bytes.AddRange(BitConverter.GetBytes(i).Reverse()); break;
                    case float f: bytes.AddRange(BitConverter.GetBytes(f).Reverse()); break;
                    case double d: bytes.AddRange(BitConverter.GetBytes(d).Reverse()); break;
                }
            }
            return bytes.ToArray();
        }

        public static string Write(string folder, params object[] parts)
        {
            // A GUID name lets several files share one folder within a single test.
            var path = Path.Combine(folder, Guid.NewGuid() + ".LAB");
            File.WriteAllBytes(path, Bytes(parts));
            return path;
        }
    }
}
