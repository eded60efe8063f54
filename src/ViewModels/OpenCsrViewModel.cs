/*
 * Loads and edits the certificate signing requests held by the management server, as bindable view
 * models. GetOpenCsrs sends an authenticated GET for the request list, and its callback reads the
 * body on a thread-pool thread. The callback then uses the caller's Dispatcher for two steps: it
 * builds one view model per request entry into the parent's OpenCsrList, and it raises the
 * parent's change events. Each view model built from a list entry starts a second GET keyed by its
 * handle number. ParseFullInfo then fills in the PEM text and subject fields on the dispatcher
 * thread. SerializeCsrForPOST turns the subject fields back into a form body.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Windows.Browser;
using ni.auth.client;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    public class OpenCsrViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Carries the request, the dispatcher and the parent view model through BeginGetResponse's
        /// state object, because the static callback has no other way to reach them.
        /// </summary>
        public class CsrCompleteArgs
        {
            public Dispatcher Dispatcher { get; set; }
            public WebRequest Request { get; set; }
            public WebServers Parent { get; set; }
        }

        // Backing fields
        private Dispatcher _dispatcher;
        private string _filename;
        private string _csrText;
        /// <summary>
        /// Server-side handle of the request; it forms the last segment of the details URI built in
        /// RetrieveFullCsrInfo.
        /// </summary>
        private Int32 _handleNumber;
        private string _commonName;
        private string _countryName;
        private string _stateName;
        private string _localityName;
        private string _organizationName;
        private string _organizationalUnitName;
        private string _subjectAltName;

        /// <summary>
        /// Starts the list fetch and returns at once; results arrive later through
        /// GetOpenCsrsCompleted, which does all UI work through the given dispatcher.
        /// </summary>
        public static void GetOpenCsrs(WebServers parentVM, Dispatcher dispatcher)
        {
            NIAuthenticator authenticator = NIAuthenticator.Instance;

            Uri openCsrUri = new Uri(
                App.HttpScheme + App.ServerIP +
                "/LVWSSslAdmin/open_csrs");
            // The request is created through the shared NIAuthenticator instance rather than
            // directly through WebRequest.
            WebRequest openCsrRequest = authenticator.CreateWebRequest(openCsrUri);

            CsrCompleteArgs args = new CsrCompleteArgs();
            args.Dispatcher = dispatcher;
            args.Request = openCsrRequest;
            args.Parent = parentVM;

            // The args object travels as async state and is read back at the top of
            // GetOpenCsrsCompleted.
            openCsrRequest.BeginGetResponse(new AsyncCallback(GetOpenCsrsCompleted), args);
        }

        /// <summary>
        /// Runs on a callback thread, so it touches no view model state directly and posts that
        /// work to the dispatcher instead. Its finally block always queues the parent's change
        /// events. On success the parse action is queued first, so the list is filled before those
        /// events are raised.
        /// </summary>
        private static void GetOpenCsrsCompleted(IAsyncResult asyncResult)
        {
            // Get the necessary args back out
            CsrCompleteArgs args = asyncResult.AsyncState as CsrCompleteArgs;
            WebRequest openCsrRequest = args.Request;
            Dispatcher postDispatcher = args.Dispatcher;
            WebServers webServersVM = args.Parent;

            Stream responseStream = null;
            WebResponse fileListRequestResponse = null;
            try
            {
                // EndGetResponse throws WebException for a failed request, which skips the parse
                // step and goes to the catch.
                fileListRequestResponse = 
                    openCsrRequest.EndGetResponse(asyncResult);
                responseStream = fileListRequestResponse.GetResponseStream();
                StreamReader responseReader = new StreamReader(responseStream);
                string result = responseReader.ReadToEnd();

                responseReader.Close();

                // The body was already copied into result, so the queued action does not depend on
                // the stream that the finally block closes.
                postDispatcher.BeginInvoke(new Action(() =>
                {
                    InitializeOpenCsrs(result, webServersVM, postDispatcher);
                }));
            }
            catch (WebException webException)
            {
                // Only a WebException carrying an HTTP response gets its body read; exceptions of
                // any other type are not caught and propagate after the finally block runs.
                HttpWebResponse webResponse = webException.Response as HttpWebResponse;
                if (webResponse != null)
                {
                    Stream errorResult = webResponse.GetResponseStream();
                    if (null != errorResult)
                    {
                        StreamReader reader = new StreamReader(errorResult);
                        String errorString = reader.ReadToEnd();
                    }
                }
            }
            finally
            {
                // Both the stream and the response are closed on every path, success or failure.
                if (null != responseStream)
                {
                    responseStream.Close();
                }
                if (null != fileListRequestResponse)
                {
                    fileListRequestResponse.Close();
                }

                // Queued whether or not a list arrived, so the parent refreshes its system and
                // application properties either way.
                postDispatcher.BeginInvoke(new Action(() =>
                {
                    webServersVM.FireSystemPropertyChanged();
                    webServersVM.FireApplicationPropertyChanged();
                }));
            }
        }

        /// <summary>
        /// Splits the body on the token RequestInstance, which removes the token itself. The first
        /// chunk, trimmed and split on '=', supplies the count as its second part. For example, a
        /// first chunk "N=2" gives the parts N and 2, so chunks 1 and 2 each become a view model.
        /// </summary>
        private static void InitializeOpenCsrs(string result, WebServers webServersVM, Dispatcher dispatcher)
        {
            // Split out the cert info from the response
            int numCerts = 0;
            string[] certArray = result.Split(new string[] { "RequestInstance" },
                StringSplitOptions.RemoveEmptyEntries);
            if (certArray.Length > 0)
            {
                string[] firstLine = certArray[0].Trim().Split(
                    new char[] { '=' },
                    StringSplitOptions.RemoveEmptyEntries);

                try
                {
                    // A FormatException, whether from the count or from an entry's constructor,
                    // stops the loop; entries already added stay in the list.
                    numCerts = Int32.Parse(firstLine[1], CultureInfo.InvariantCulture);
                    for (int i = 1; i <= numCerts; i++)
                    {
                        // Each constructor starts its own details request, so a count of N causes
                        // N more GETs.
                        OpenCsrViewModel openCsr = new OpenCsrViewModel(certArray[i], dispatcher);
                        webServersVM.OpenCsrList.Add(openCsr);
                    }
                }
                catch (FormatException)
                {
                }
            }
        }

        // The constructor to be used when creating a NEW CSR from the front end
        public OpenCsrViewModel(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            Filename = String.Empty;
            CsrIndex = 0;
            CsrText = String.Empty;
            HandleNumber = 0;
            CommonName = "NewSigningRequest";
            // The country defaults to the two-letter ISO code of the current region, for example
            // US.
            CountryName = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            StateName = String.Empty;
            LocalityName = String.Empty;
            OrganizationName = String.Empty;
            OrganizationalUnitName = String.Empty;
            SubjectAltName = String.Empty;
        }

        // The constructor to be used when initializing the CSRs - this call will require
        // some transferring of state from our app to the management web server
        public OpenCsrViewModel(Int32 handleNumber, Dispatcher distpatcher)
        {
            // The dispatcher must be stored before RetrieveFullCsrInfo runs, because its callback
            // posts ParseFullInfo through _dispatcher.
            _dispatcher = distpatcher;
            HandleNumber = handleNumber;
            RetrieveFullCsrInfo();
        }

        // The constructor to be used when initializing the list of CSRs - this call will
        // populate partial info, and then once the list is populated, it will spool on
        // whatever additional info the user wants...
        public OpenCsrViewModel(String certInfo, Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;

            // Each line is a name=value pair split at its first '=', with both sides trimmed;
            // lines without '=' and unknown names are ignored.
            string[] certInfoArray = certInfo.Split(new string[]{"\r\n", "\n\r"},
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in certInfoArray)
            {
                int splitIndex = line.IndexOf('=');
                if (splitIndex >= 0)
                {
                    String cvName = line.Substring(0, splitIndex).Trim();
                    String cvValue = line.Substring(splitIndex + 1).Trim();

                    if (cvName.Length == 0)
                    {
                        // A line with an empty name, such as "=3", sets the zero-based index,
                        // which here becomes 2.
                        CsrIndex = Int32.Parse(cvValue, CultureInfo.InvariantCulture) - 1;
                    }
                    else if (cvName == "HandleString")
                    {
                        // The handle number is at the end of the path we get back
                        HandleNumber = Int32.Parse(cvValue.Substring(cvValue.LastIndexOf('-') + 1));
                    }
                    else if (cvName == "CommonName")
                    {
                        CommonName = cvValue;
                    }
                    else if (cvName == "RequestPath")
                    {
                        Filename = cvValue;
                    }
                }
            }

            // Runs after every line is parsed, because the details URI ends with HandleNumber;
            // with no HandleString line the handle stays 0.
            RetrieveFullCsrInfo();
        }

        /// <summary>
        /// Sends GET open_csrs/{HandleNumber}; for example, handle 7 gives the path
        /// /LVWSSslAdmin/open_csrs/7. On success the body is posted to ParseFullInfo on the
        /// dispatcher thread. A WebException is swallowed, leaving only the fields taken from the
        /// list entry.
        /// </summary>
        private void RetrieveFullCsrInfo()
        {
            NIAuthenticator authenticator = NIAuthenticator.Instance;

            Uri openCsrFetchUri = new Uri(
                App.HttpScheme + App.ServerIP +
                "/LVWSSslAdmin/open_csrs/" + HandleNumber.ToString());
            WebRequest csrInfoRequest = authenticator.CreateWebRequest(openCsrFetchUri);

            // The lambda closes over csrInfoRequest, so the request passed as async state is never
            // read back.
            csrInfoRequest.BeginGetResponse(new AsyncCallback(
                (asyncResult) =>
                {
                    // This request is going to get back a PEM file (our Cert on Req) and the path
                    // of the file
                    Stream responseStream = null;
                    WebResponse requestResponse = null;
                    try
                    {
                        requestResponse =
                            csrInfoRequest.EndGetResponse(asyncResult);
                        responseStream = requestResponse.GetResponseStream();
                        StreamReader responseReader = new StreamReader(responseStream);
                        string result = responseReader.ReadToEnd();

                        // ParseFullInfo sets bound properties, so it runs on the dispatcher thread
                        // rather than the callback thread.
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            ParseFullInfo(result);
                        }));
                    }
                    catch (WebException)
                    {
                    }
                    finally
                    {
                        if (null != responseStream)
                        {
                            responseStream.Close();
                        }
                        if (null != requestResponse)
                        {
                            requestResponse.Close();
                        }
                    }
                }), csrInfoRequest);
        }

        /// <summary>
        /// The response holds name=value lines, then the PEM request. The BEGIN marker must be
        /// present. CsrText runs from that marker through the last END marker in the response.
        /// </summary>
        private void ParseFullInfo(String result)
        {
            // Full text representation is here
            int csrTextStart = result.IndexOf("-----BEGIN CERTIFICATE REQUEST-----");
            // Everything before the BEGIN marker is dropped from fullCsr; the name=value header is
            // read separately below.
            string fullCsr = result.Substring(csrTextStart);
            string csrTextEnd = "-----END CERTIFICATE REQUEST-----";
            // LastIndexOf keeps text up to the end of the final END marker, so a response holding
            // two requests yields both blocks in CsrText, and anything after the final marker is
            // cut.
            fullCsr = fullCsr.Substring(0, fullCsr.LastIndexOf(csrTextEnd) + csrTextEnd.Length);
            CsrText = fullCsr.Trim();

            // Info out parameters are here
            string infoFields = result.Substring(0, csrTextStart - 1).Trim();
            // Here names and values are not trimmed, unlike in the list constructor, so a header
            // line must read exactly Name=value to match.
            string[] parameters = infoFields.Split(new string[]{"\r\n", "\n\r"},
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in parameters)
            {
                int splitIndex = line.IndexOf('=');
                if (splitIndex >= 0)
                {
                    String cvName = line.Substring(0, splitIndex);
                    String cvValue = line.Substring(splitIndex + 1);

                    // This header key is HandleNumber, while the list entry uses HandleString.
                    // Both take the digits after the last '-', so "csr-12" gives 12, and a value
                    // with no '-' is parsed whole.
                    if (cvName == "HandleNumber") {
                        // The handler number is at the end of this path
                        HandleNumber = Int32.Parse(cvValue.Substring(cvValue.LastIndexOf('-') + 1));
                    } else if (cvName == "CommonName") {
                        // The CommonName, Filename and SubjectAltName setters throw
                        // ArgumentException on non-ASCII text, and nothing in this method catches
                        // that exception.
                        CommonName = cvValue;
                    } else if (cvName == "Filename") {
                        Filename = cvValue;
                    } else if (cvName == "CountryName") {
                        CountryName = cvValue;
                    } else if (cvName == "StateOrProvinceName") {
                        StateName = cvValue;
                    } else if (cvName == "LocalityName") {
                        LocalityName = cvValue;
                    } else if (cvName == "OrganizationName") {
                        OrganizationName = cvValue;
                    } else if (cvName == "OrganizationalUnitName") {
                        OrganizationalUnitName = cvValue;
                    } else if (cvName == "SubjectAltName") {
                        SubjectAltName = cvValue;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the form body, each value form-encoded. Example: CommonName "a", CountryName "US"
        /// and the rest empty give
        /// "CommonName=a&amp;CountryName=US&amp;StateOrProvinceName=&amp;LocalityName=&amp;OrganizationName=&amp;OrganizationalUnitName=&amp;SubjectAltName="
        /// plus CRLF.
        /// </summary>
        public string SerializeCsrForPOST()
        {
            // HttpUtility.UrlEncode escapes characters such as '&', '=' and space in each value,
            // so every field stays a single pair in the body.
            string newPostResult = "CommonName=" + HttpUtility.UrlEncode(CommonName) + "&";
            newPostResult += "CountryName=" + HttpUtility.UrlEncode(CountryName) + "&";
            newPostResult += "StateOrProvinceName=" + HttpUtility.UrlEncode(StateName) + "&";
            newPostResult += "LocalityName=" + HttpUtility.UrlEncode(LocalityName) + "&";
            newPostResult += "OrganizationName=" + HttpUtility.UrlEncode(OrganizationName) + "&";
            newPostResult += "OrganizationalUnitName=" + HttpUtility.UrlEncode(OrganizationalUnitName) + "&";
            // StateName is sent under the key StateOrProvinceName, which is the same key
            // ParseFullInfo reads back into StateName.
            newPostResult += "SubjectAltName=" + HttpUtility.UrlEncode(SubjectAltName) + "\r\n";

            return newPostResult;
        }

        #region Properties
        /// <summary>
        /// Zero-based position taken from the list entry's unnamed line; the new-request
        /// constructor sets it to 0.
        /// </summary>
        public int CsrIndex { get; set; }

        /// <summary>
        /// Rejects any character outside U+0000–U+007F before storing it; CommonName and
        /// SubjectAltName apply the same rule.
        /// </summary>
        public string Filename
        {
            get { return _filename; }
            set
            {
                // An equal value returns early without validation. A null value that differs from
                // the current one reaches Regex.Match, which throws ArgumentNullException.
                if (value != _filename)
                {

                    // The web config has very odd support for string inputs on the back
                    // end - you need to do some of these checks yourself, which is fine.
                    Match m = Regex.Match(value, @"[^\u0000-\u007F]");
                    // A value such as "café" fails here; the old value is kept and no change event
                    // is raised.
                    if (m.Success)
                    {
                        throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                    }

                    _filename = value;
                    OnPropertyChanged("Filename");
                }
            }
        }

        public string CsrText
        {
            get { return _csrText; }
            set
            {
                if (value != _csrText)
                {
                    _csrText = value;
                    OnPropertyChanged("CsrText");
                }
            }
        }

        /// <summary>
        /// Changing the handle after construction does not fetch the details again; only the
        /// constructors call RetrieveFullCsrInfo.
        /// </summary>
        public Int32 HandleNumber
        {
            get { return _handleNumber; }
            set
            {
                if (value != _handleNumber)
                {
                    _handleNumber = value;
                    OnPropertyChanged("HandleNumber");
                }
            }
        }

        public string CommonName
        {
            get { return _commonName; }
            set
            {
                if (value != _commonName)
                {

                    // The web config has very odd support for string inputs on the back
                    // end - you need to do some of these checks yourself, which is fine.
                    Match m = Regex.Match(value, @"[^\u0000-\u007F]");
                    if (m.Success)
                    {
                        throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                    }

                    _commonName = value;
                    OnPropertyChanged("CommonName");
                }
            }
        }

        public string CountryName
        {
            get { return _countryName; }
            set
            {
                if (value != _countryName)
                {
                    _countryName = value;
                    OnPropertyChanged("CountryName");
                }
            }
        }

        public string StateName
        {
            get { return _stateName; }
            set
            {
                if (value != _stateName)
                {
                    _stateName = value;
                    OnPropertyChanged("StateName");
                }
            }
        }

        public string LocalityName
        {
            get { return _localityName; }
            set
            {
                if (value != _localityName)
                {
                    _localityName = value;
                    OnPropertyChanged("LocalityName");
                }
            }
        }

        public string OrganizationName
        {
            get { return _organizationName; }
            set
            {
                if (value != _organizationName)
                {
                    _organizationName = value;
                    OnPropertyChanged("OrganizationName");
                }
            }
        }

        public string OrganizationalUnitName
        {
            get { return _organizationalUnitName; }
            set
            {
                if (value != _organizationalUnitName)
                {
                    _organizationalUnitName = value;
                    OnPropertyChanged("OrganizationalUnitName");
                }
            }
        }

        public string SubjectAltName
        {
            get { return _subjectAltName; }
            set
            {
                if (value != _subjectAltName)
                {

                    // The web config has very odd support for string inputs on the back
                    // end - you need to do some of these checks yourself, which is fine.
                    Match m = Regex.Match(value, @"[^\u0000-\u007F]");
                    if (m.Success)
                    {
                        throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                    }

                    _subjectAltName = value;
                    OnPropertyChanged("SubjectAltName");
                }
            }
        }

        #endregion // Properties

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raises PropertyChanged with the given name, or does nothing when there are no
        /// subscribers; subclasses may override it.
        /// </summary>
        protected virtual void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
