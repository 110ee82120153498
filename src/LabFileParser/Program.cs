/*
 * Takes a .LAB file path from the first argument and writes one JSON object to standard output.
 * The object holds the decoded sbeam floats as "powerSpectrum", five header values looked up by
 * their section name, and the file's creation date. All numbers use the invariant culture, and
 * non-finite values are written as null.
 */
using SolbeRa.Domain;
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace LabFileParser
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Requires 3 arguments - path to a .LAB file, destination, and type of file");
                return;
            }

            var path = args[0];

            // The constructor already reads the file date, so a missing file or an unreadable date
            // throws here before any JSON is written.
            var lab = new LabDataFileWrapper(path);

            WriteLabOutput(lab);
        }

        private static void WriteLabOutput(LabDataFileWrapper lab)
        {
            Console.Write("{\"powerSpectrum\":[");

            // Count() runs the decoding sequence once and the foreach runs it again, but SbeamData
            // caches the raw bytes, so the file is read only once for both.
            var count = lab.SbeamFloats.Count();
            var index = 0;
            foreach (var x in lab.SbeamFloats)
            {
                index++;
                // Only the last element gets no trailing comma, which keeps the array valid JSON.
                // For three values the output is "a,", "b,", "c".
                if (index == count)
                {
                    Console.Write(ToJson(x));
                }
                else Console.WriteLine(ToJson(x) + ",");
            }

            Console.WriteLine("],");

            // Each lookup reopens the backing file and searches from its start for the first
            // occurrence of the name.
            var frequency = lab.GetMaxHeaderValue("FREQ");
            Console.WriteLine("\"frequency\":" + ToJson(frequency) + ",");
            var temperature = lab.GetMaxHeaderValue("TEMP");
            Console.WriteLine("\"temperature\":" + ToJson(temperature) + ",");
            var maxSpec = lab.GetMaxHeaderValue("MAX.SPECTROMETER");
            Console.WriteLine("\"maxSpectrometer\":" + ToJson(maxSpec) + ",");
            var maxStrength = lab.GetMaxHeaderValue("STRENGTH");
            Console.WriteLine("\"maxSignalStrength\":" + ToJson(maxStrength) + ",");
            var pressure = lab.GetMaxHeaderValue("PRESS");
            Console.WriteLine("\"pressure\":" + ToJson(pressure) + ",");
            // The date is quoted and uses the current culture's default DateTime format, not a
            // fixed one.
            Console.WriteLine("\"dateTime\": \"" + lab.DateCreatedFromFile + "\"}");
        }

        // JSON has no NaN or Infinity, so those are written as null.
        private static string ToJson<T>(T value) where T : IFloatingPointIeee754<T> =>
            T.IsFinite(value) ? value.ToString(null, CultureInfo.InvariantCulture) : "null";
    }
}
