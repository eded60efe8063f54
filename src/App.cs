namespace NationalInstruments.Web.WebServerConfig
{
    using System.Windows;

    /// <summary>
    /// The application: its start shows the web server configuration control.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Scheme of the page's origin, with "://" (set by WebServerConfigControl).
        /// </summary>
        public static string HttpScheme { get; set; }

        /// <summary>
        /// Host and port of the page's origin (set by WebServerConfigControl).
        /// </summary>
        public static string ServerIP { get; set; }

        public App()
        {
            this.Startup += this.Application_Startup;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new WebServerConfigControl();
        }
    }
}
