// Stand-in for Silverlight's System.Windows.Application: the running app (Current), the page it
// came from (Host.Source), its RootVisual and Startup, and LoadComponent for .xaml files.
// OpenPage and Start let a host or a test do the browser plug-in's part.
using System;
using System.Windows.Interop;
using System.Windows.Threading;
using ni.auth.client;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public sealed class StartupEventArgs : EventArgs
    {
    }

    public class Application
    {
        private static volatile Application s_current;
        private static volatile Uri s_pageSource;

        public Application()
        {
            Host = new SilverlightHost(s_pageSource);
            s_current = this;
        }

        public static Application Current
        {
            get { return s_current; }
        }

        public SilverlightHost Host { get; private set; }

        public UIElement RootVisual { get; set; }

        public event StartupEventHandler Startup;

        /// <summary>
        /// Builds the component from the .xaml embedded in its assembly (see XamlLoader).
        /// </summary>
        public static void LoadComponent(object component, Uri xamlUri)
        {
            XamlLoader.Load(component, xamlUri);
        }

        /// <summary>
        /// Host/test: a new page from the given origin. Applications created from now on get it as
        /// Host.Source, and the page gets a fresh sign-in client (NIAuthenticator.Instance).
        /// </summary>
        public static void OpenPage(Uri source)
        {
            s_pageSource = source;
            NIAuthenticator.NewPage();
        }

        /// <summary>
        /// Host/test: on the UI thread, creates the app and raises its Startup; returns once that is done.
        /// </summary>
        public static T Start<T>(Func<T> create) where T : Application
        {
            return Dispatcher.Main.Invoke<T>(delegate
            {
                T app = create();
                StartupEventHandler handler = app.Startup;
                if (handler != null)
                {
                    handler(app, new StartupEventArgs());
                }
                return app;
            });
        }
    }
}
