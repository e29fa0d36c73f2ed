using System;
using System.Collections.Generic;

namespace Example
{
    /// <summary>
    /// The start: each argument is one command; with no arguments, each line of standard input is one.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host host = new Host();
            foreach (string command in args.Length > 0 ? args : ReadLines())
            {
                Console.WriteLine(host.Run(command));
            }
        }

        private static IEnumerable<string> ReadLines()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                yield return line;
            }
        }
    }
}
