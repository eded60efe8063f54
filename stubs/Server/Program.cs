// Stands in for the machine's admin web service: the console program that runs it on 127.0.0.1.
using System;
using System.Globalization;
using System.Threading;

namespace WebServerConfig.Stubs.Server
{
    public static class Program
    {
        /// <summary>
        /// Usage: Server [--port N] (default 3580). Runs until Ctrl+C or until killed.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = 3580;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                {
                    port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                    i++;
                }
                else
                {
                    Console.Error.WriteLine("Usage: Server [--port N]");
                    return 2;
                }
            }

            AdminService service = new AdminService();
            service.Start(port);
            Console.WriteLine("Admin service stand-in listening on http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");

            // Stdin is not watched: started in the background it is often closed at once.
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            service.Stop();
            return 0;
        }
    }
}
