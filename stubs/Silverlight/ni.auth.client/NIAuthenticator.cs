// Stand-in for ni.auth.client.NIAuthenticator, the page's sign-in client: its permissions (setting
// them stands in for a sign-in), web requests to the page's origin, and opening or closing the
// encrypt key through the admin service stand-in.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;

namespace ni.auth.client
{
    public class NIAuthenticator
    {
        private static volatile NIAuthenticator s_instance = new NIAuthenticator();

        private Permission[] _permissions = new Permission[0];

        public delegate void PermissionsChangedEventHandler(object sender, PermissionsChangedEventArgs args);

        /// <summary>
        /// Thrown by End... when the service refused or could not be reached.
        /// </summary>
        public class NIAuthOperationFailedException : Exception
        {
            public NIAuthOperationFailedException(int code)
                : base("The authentication operation failed (HTTP status " + code + ").")
            {
                Code = code;
            }

            /// <summary>
            /// The HTTP status code, 0 when there was no response.
            /// </summary>
            public int Code { get; private set; }
        }

        private NIAuthenticator()
        {
        }

        /// <summary>
        /// The sign-in client of the current page (see Application.OpenPage).
        /// </summary>
        public static NIAuthenticator Instance
        {
            get { return s_instance; }
        }

        internal static void NewPage()
        {
            s_instance = new NIAuthenticator();
        }

        public event PermissionsChangedEventHandler PermissionsChanged;

        /// <summary>
        /// Empty at first; setting raises PermissionsChanged on the calling thread.
        /// </summary>
        public Permission[] Permissions
        {
            get { return _permissions; }
            set
            {
                _permissions = value ?? new Permission[0];
                PermissionsChangedEventHandler handler = PermissionsChanged;
                if (handler != null)
                {
                    handler(this, new PermissionsChangedEventArgs(_permissions));
                }
            }
        }

        public bool LoggedIn
        {
            get { return false; }
        }

        public byte[] Key
        {
            get { return null; }
        }

        /// <summary>
        /// The page's origin, scheme://host:port/.
        /// </summary>
        public Uri Host
        {
            get { return new Uri(Application.Current.Host.Source.GetLeftPart(UriPartial.Authority) + "/"); }
        }

        public WebRequest CreateWebRequest(Uri uri)
        {
            return WebRequest.Create(uri);
        }

        /// <summary>
        /// POST {Host}LVWSStub/EncryptKey/Open; the service answers the new key in base64.
        /// </summary>
        public IAsyncResult BeginOpenEncryptKey(AsyncCallback callback, object state)
        {
            return BeginPost("LVWSStub/EncryptKey/Open", callback, state, delegate(string body)
            {
                return Convert.FromBase64String(body.Trim());
            });
        }

        public byte[] EndOpenEncryptKey(IAsyncResult asyncResult)
        {
            return (byte[])((Task<object>)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// POST {Host}LVWSStub/EncryptKey/Close.
        /// </summary>
        public IAsyncResult BeginCloseEncryptKey(AsyncCallback callback, object state)
        {
            return BeginPost("LVWSStub/EncryptKey/Close", callback, state, delegate(string body)
            {
                return null;
            });
        }

        public void EndCloseEncryptKey(IAsyncResult asyncResult)
        {
            ((Task<object>)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Posts an empty body; the callback runs on the web request's worker thread once the
        /// outcome (the read answer, or the failure) is in the returned result.
        /// </summary>
        private IAsyncResult BeginPost(string path, AsyncCallback callback, object state, Func<string, object> read)
        {
            TaskCompletionSource<object> outcome = new TaskCompletionSource<object>(state);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(Host, path));
            request.Method = "POST";
            request.ContentLength = 0;
            request.BeginGetResponse(delegate(IAsyncResult ar)
            {
                try
                {
                    using (WebResponse response = request.EndGetResponse(ar))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        outcome.SetResult(read(reader.ReadToEnd()));
                    }
                }
                catch (WebException e)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    outcome.SetException(new NIAuthOperationFailedException(response != null ? (int)response.StatusCode : 0));
                }
                catch (Exception e)
                {
                    outcome.SetException(e);
                }
                if (callback != null)
                {
                    callback(outcome.Task);
                }
            }, null);
            return outcome.Task;
        }
    }
}
