using System;
using System.Collections.Generic;
using System.IO;

namespace Sandbox
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The script is read before the host moves into its fresh game folder.
            IEnumerable<string> script = args.Length > 0 ? File.ReadAllLines(args[0]) : ReadInput();
            var host = new Host();
            Console.WriteLine("Game folder: " + Directory.GetCurrentDirectory());
            host.Run(script);
        }

        private static IEnumerable<string> ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null) yield return line;
        }
    }
}
