using SolbeRa.Domain;
using System;
using System.Linq;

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

            var lab = new LabDataFileWrapper(path);

            WriteLabOutput(lab);
        }

        private static void WriteLabOutput(LabDataFileWrapper lab)
        {
            Console.Write("{\"powerSpectrum\":[");

            // Counting runs the SbeamFloats iterator once, and the foreach runs it again, so the
            // sbeam bytes are converted twice; the bytes themselves are read only once.
            var count = lab.SbeamFloats.Count();
            var index = 0;
            foreach (var x in lab.SbeamFloats)
            {
                index++;
                // Only the last element is written without a trailing comma, so the array stays
                // valid JSON; an empty spectrum gives "[]".
                if (index == count)
                {
                    Console.Write(x);
                }
                else Console.WriteLine(x + ",");
            }

            Console.WriteLine("],");

            var frequency = lab.GetMaxHeaderValue("FREQ");
            Console.WriteLine("\"frequency\":" + frequency + ",");
            var temperature = lab.GetMaxHeaderValue("TEMP");
            Console.WriteLine("\"temperature\":" + temperature + ",");
            var maxSpec = lab.GetMaxHeaderValue("MAX.SPECTROMETER");
            Console.WriteLine("\"maxSpectrometer\":" + maxSpec + ",");
            var maxStrength = lab.GetMaxHeaderValue("STRENGTH");
            Console.WriteLine("\"maxSignalStrength\":" + maxStrength + ",");
            var pressure = lab.GetMaxHeaderValue("PRESS");
            Console.WriteLine("\"pressure\":" + pressure + ",");
            // The date is written using the current culture's DateTime format, not a fixed one.
            Console.WriteLine("\"dateTime\": \"" + lab.DateCreatedFromFile + "\"}");
        }
    }
}
