// Stand-in for the browser plug-in's part in starting the app: it opens the page at the URL it is
// given (the origin every request goes back to), signs in as an administrator with the four
// permissions that the app checks, starts App on the UI thread and runs until its input closes.
// The runtime stand-in prints each message box and window that the app shows.
namespace WebServerConfig.Stubs.Host
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using NationalInstruments.Web.WebServerConfig;
    using ni.auth.client;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Host <page URL, e.g. http://127.0.0.1:3580/> [certificate file for the file dialog]");
                return 2;
            }

            Application.OpenPage(new Uri(args[0]));
            if (args.Length > 1)
            {
                OpenFileDialog.FileToChoose = args[1];
            }
            NIAuthenticator.Instance.Permissions = new Permission[]
            {
                new Permission("SSLAdminReadCerts"),
                new Permission("SSLAdminModifyCerts"),
                new Permission("GetWSAPIKey"),
                new Permission("SetWSAPIKey"),
            };
            Application.Start(() => new App());
            Console.WriteLine("App started on " + args[0] + "; close the input (Ctrl+D) to stop.");

            while (Console.In.Read() != -1)
            {
            }
            return 0;
        }
    }
}
