/*
 * Lets the command line optionally save a new output folder, listen interface and port, then loads
 * the stored settings and runs the server until Enter is pressed.
 */
using System;
using EmulatorLib;

namespace Example
{
    public class Program
    {
        // Usage: Example [outputFolder listenInterface port]
        public static void Main(string[] args)
        {
            if (args.Length == 3)
            {
                // Only an exact count of three arguments saves anything, and args[2] must parse as
                // an integer or int.Parse throws before anything is saved. Because LoadConfig runs
                // next, later runs without arguments keep the saved values.
                ConfigLoader.SaveConfig(new AppConfig { outputDirectory = args[0], listenInterface = args[1], port = int.Parse(args[2]) });
            }

            var config = ConfigLoader.LoadConfig();
            Console.WriteLine("Output folder: " + config.outputDirectory);
            Console.WriteLine("Listening on: " + config.listenInterface + ":" + config.port);

            var server = new XServerSocket(config);
            server.startServer();
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            server.stopServer();
        }
    }
}
