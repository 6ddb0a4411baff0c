using System;
using System.IO;

namespace LayoutExample
{
    /// <summary>
    /// Writes layout.json for the package folder given as the only argument.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: LayoutExample <package folder>");
                return;
            }

            string folder = args[0];
            bool written = MSFSLayoutGenerator.LayoutGeneratorService.GenerateMSFSLayout(Path.Combine(folder, "layout.json"));
            Console.WriteLine(written ? "layout.json written." : "layout.json not written.");
        }
    }
}
