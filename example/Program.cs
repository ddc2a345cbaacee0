// The example's start: `dotnet run --project example -- [folder]`, then one command a line on standard input.
using System;

namespace Example
{
    /// <summary>
    /// Starts the host on the folder given as the first argument, or "BepInEx" without one, then
    /// passes each line of standard input to Host.Run until input ends, and then stops the host.
    /// Each line that is not blank or a comment is echoed before it runs. An exception from a
    /// command is printed, and the loop goes on.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Host host = Host.Start(args.Length > 0 ? args[0] : "BepInEx");
            Console.WriteLine("world ready; type commands, one a line");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank and comment lines are not echoed, but they still go to Run, which ignores
                // them.
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                {
                    Console.WriteLine("> " + line.Trim());
                }
                try
                {
                    host.Run(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            host.Stop();
        }
    }
}
