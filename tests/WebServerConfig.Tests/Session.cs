namespace WebServerConfig.Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using NationalInstruments.Web.WebServerConfig;
    using NationalInstruments.Web.WebServerConfig.Dialogs;
    using NationalInstruments.Web.WebServerConfig.ViewModels;
    using ni.auth.client;
    using WebServerConfig.Stubs.Server;
    using Xunit;

    /// <summary>
    /// One test's admin service stand-in on a free loopback port, and App started against it the way the
    /// host starts it: a new page on the service's URL, a sign-in, then App's start.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public static readonly string[] Administrator = { "SSLAdminReadCerts", "SSLAdminModifyCerts", "GetWSAPIKey", "SetWSAPIKey" };

        public static readonly string[] NoPermissions = new string[0];

        private readonly int _port;

        public Session(string[] permissions = null)
        {
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            Service = new AdminService();
            Service.Start(_port);
            Restart(permissions ?? Administrator);
        }

        public AdminService Service { get; private set; }

        public WebServerConfigControl Control { get; private set; }

        public WebServers Servers
        {
            get { return Ui(() => (WebServers)Control._wslayoutRoot.DataContext); }
        }

        /// <summary>
        /// Opens the page again, signs in with the permissions given, starts App and waits until it has
        /// read the servers' settings (and the API keys, when it may).
        /// </summary>
        public void Restart(string[] permissions)
        {
            Open(permissions);
            Until(() => Servers.SystemWebServerSettings.OriginalModel != null
                && Servers.ApplicationWebServerSettings.OriginalModel != null
                && Servers.ApplicationWebServer64Settings.OriginalModel != null
                && Servers.ApplicationWebServerSettings.IsEnabled == Service.GetServer("Application").Enabled
                && Servers.SystemWebServerSettings.SSLServiceEnabled
                && (!permissions.Contains("GetWSAPIKey") || Control._accessId.Text != ""), "the app's start");
        }

        /// <summary>
        /// Opens the page again, signs in with the permissions given and starts App, without waiting.
        /// </summary>
        public void Open(string[] permissions)
        {
            Application.OpenPage(new Uri("http://127.0.0.1:" + _port + "/"));
            NIAuthenticator.Instance.Permissions = permissions.Select(p => new Permission(p)).ToArray();
            MessageBox.ClearShown();
            var app = Application.Start(() => new App());
            Control = Ui(() => (WebServerConfigControl)app.RootVisual);
        }

        public void Ui(Action action)
        {
            Dispatcher.Main.Invoke(action);
        }

        public T Ui<T>(Func<T> func)
        {
            return Dispatcher.Main.Invoke(func);
        }

        /// <summary>
        /// Waits, checking on the UI thread, until the condition holds.
        /// </summary>
        public void Until(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!Ui(condition))
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Waits until the button is enabled, as a person would, then clicks it.
        /// </summary>
        public void ClickOnceEnabled(Button button, string what)
        {
            Until(() => button.IsEnabled, what);
            Ui(() => button.PerformClick());
        }

        /// <summary>
        /// Gives work that should not happen the time to happen.
        /// </summary>
        public void Settle()
        {
            Thread.Sleep(500);
            Ui(() => { });
        }

        public bool Shown(string message)
        {
            return MessageBox.Shown.Any(m => m.Text.Contains(message));
        }

        /// <summary>
        /// Clicks the button that opens the new certificate dialog, types the common name and
        /// organization into it and answers OK or Cancel.
        /// </summary>
        public void FillNewCertificateDialog(Button opener, string commonName, string organization, bool ok)
        {
            var dialog = Ui(() =>
            {
                opener.PerformClick();
                return ChildWindow.OpenWindows.OfType<NewCertificateDialog>().Single();
            });
            Ui(() =>
            {
                dialog._commonNameTextBox.Text = commonName;
                dialog._organizationNameTextBox.Text = organization;
                (ok ? dialog.OKButton : dialog.CancelButton).PerformClick();
            });
            Assert.Empty(Ui(() => ChildWindow.OpenWindows));
        }

        public CertificateViewModel CreateCertificate(string commonName, string organization = "Test Org")
        {
            FillNewCertificateDialog(Control._newSscButton, commonName, organization, true);
            Until(() => Servers.CertificateList.Any(c => c.CommonName == commonName && c.CertificateText != null), "the new certificate");
            return Ui(() => Servers.CertificateList.Single(c => c.CommonName == commonName));
        }

        public OpenCsrViewModel CreateCsr(string commonName, string organization = "Test Org")
        {
            FillNewCertificateDialog(Control._addCsrButton, commonName, organization, true);
            Until(() => Servers.OpenCsrList.Any(c => c.CommonName == commonName && c.CsrText != null), "the new signing request");
            return Ui(() => Servers.OpenCsrList.Single(c => c.CommonName == commonName));
        }

        public void Dispose()
        {
            Service.Stop();
        }
    }
}
