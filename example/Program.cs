using System;

namespace BonelabCinematicCamera.Example
{
    /// <summary>Starts the host, then runs the commands read from standard input, one a line, and quits at its end.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options;
            try
            {
                options = HostOptions.Parse(args);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(HostOptions.Usage);
                return 2;
            }

            var host = new ExampleHost(options);
            Console.WriteLine(host.Start());
            string line;
            while (!host.HasQuit && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    Console.WriteLine(host.Execute(line));
                }
                catch (Exception ex)
                {
                    // A bad command (or a failing callback) is reported and the script goes on.
                    Console.WriteLine("error: " + ex);
                }
            }
            host.Quit();
            return 0;
        }
    }
}
