/*
 * Loads the web server's installed SSL certificates from its SSL admin service and exposes each
 * one as a bindable object. GetInstalledCertificates sends an asynchronous request for the list.
 * Its completion reads the text reply, then queues work on the given dispatcher:
 * InitializeCertificates splits the reply into one block per certificate, appends a
 * CertificateViewModel for each to the parent's CertificateList, and raises the static events.
 * Each certificate built from a block, or from a handle number, then sends its own request for
 * details, which ParseFullInfo applies on the dispatcher thread. SerializeCertificateForPOST turns
 * the subject fields and validity span into a form body.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows.Browser;
using ni.auth.client;


namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    public class CertificateViewModel : INotifyPropertyChanged
    {
        #region Retrived Methods
        /// <summary>
        /// These events are static, so every subscriber hears every retrieval, whichever parent
        /// view model started it.
        /// </summary>
        public delegate void CertificatesRetrievedCallback(ObservableCollection<CertificateViewModel> certificateList);
        public delegate void SSLStateRetrivedCallback();
        public static event CertificatesRetrievedCallback CertificatesRetrieved;
        public static event SSLStateRetrivedCallback SSLStateRetrieved;

        /// <summary>
        /// Only starts the request and returns at once. The list, the events and the SSL flags are
        /// updated later on the dispatcher thread.
        /// </summary>
        public static void GetInstalledCertificates(WebServers parentVM, Dispatcher dispatcher)
        {
            var authenticator = NIAuthenticator.Instance;

            // Create a WebRequest for the service
            WebRequest request = authenticator.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/server_certs"));
            
            // The request travels in the state object because the static callback needs it for
            // EndGetResponse, along with the dispatcher and parent it must update.
            request.BeginGetResponse(GetCertificatesCompleted, new CertCompleteArgs { Dispatcher = dispatcher, Request = request, Parent = parentVM });
        }

        /// <summary>
        /// Carries everything GetCertificatesCompleted needs, since a static callback receives
        /// nothing but the IAsyncResult.
        /// </summary>
        public class CertCompleteArgs{
            public Dispatcher    Dispatcher {get;set;}
            public WebRequest    Request {get;set;}
            public WebServers    Parent {get;set;}
        }

        /// <summary>
        /// May run off the dispatcher thread, so every change to view-model state is queued through
        /// BeginInvoke. A successful reply marks SSL enabled on all three server settings; a
        /// WebException marks it disabled.
        /// </summary>
        static private void GetCertificatesCompleted(IAsyncResult asyncResult)
        {
            CertCompleteArgs args = asyncResult.AsyncState as CertCompleteArgs;
            WebRequest request = args.Request;
            Dispatcher  dispatcher = args.Dispatcher;
            WebServers webServers = args.Parent;

            Stream stream = null;
            WebResponse response = null;
            try
            {
                response = request.EndGetResponse(asyncResult);
                stream = response.GetResponseStream();

                StreamReader reader = new StreamReader(stream);
                string result = reader.ReadToEnd();
                // Closing the reader releases the underlying response stream before the parsed
                // text is handed to the dispatcher.
                reader.Close(); // Needed to release web resource

                // The reply text is captured by the delegate, so parsing happens on the dispatcher
                // thread, where CertificateList and bound properties may be changed.
                dispatcher.BeginInvoke(delegate {
                    InitializeCertificates(result, webServers, dispatcher, true);
                    webServers.SystemWebServerSettings.SSLServiceEnabled = webServers.ApplicationWebServerSettings.SSLServiceEnabled = webServers.ApplicationWebServer64Settings.SSLServiceEnabled = true;
                });
                
            }
            catch (WebException e)
            {
                HttpWebResponse errorResp = e.Response as HttpWebResponse;
                if (errorResp != null)
                {
                    errorResp.StatusCode.ToString(); // Pick a break pont here
                    string respClean;
                    Stream stm = errorResp.GetResponseStream();
                    if (stm != null) respClean = new StreamReader(stm).ReadToEnd();
                }
                // Any WebException, including an HTTP error status, is treated as "SSL service
                // unavailable". The events then fire with a null list.
                dispatcher.BeginInvoke(delegate {
                    InitializeCertificates(String.Empty, webServers, dispatcher, false);
                    webServers.SystemWebServerSettings.SSLServiceEnabled = webServers.ApplicationWebServerSettings.SSLServiceEnabled = webServers.ApplicationWebServer64Settings.SSLServiceEnabled = false;
                });
            }
            finally
            {
                if (stream != null) stream.Close();
                if (response != null) response.Close();
                // Queued after the try or catch work, so the property notifications follow the
                // list and SSL-flag updates. They are sent whatever the outcome.
                dispatcher.BeginInvoke(delegate {
                    webServers.FireSystemPropertyChanged();
                    webServers.FireApplicationPropertyChanged();
                });
            }
        }

        /// <summary>
        /// Appends to the list the parent already holds and does not clear it first. Only a
        /// FormatException is swallowed, and any certificates added before it stay in the list.
        /// </summary>
        static private void InitializeCertificates(string result, WebServers webServersVM, Dispatcher dispatcher, bool success)
        {
            ObservableCollection<CertificateViewModel> certViewModels = webServersVM.CertificateList;

            int expectedNumCerts = 0;
            String[] deliminatorNumCertsPreceeded = new String[] { "CertificateInstance" };
            if (success)
            {
                // The reply is split on the word CertificateInstance. Token 0 is the text before
                // the first instance and carries "name=count", and tokens 1 to count are the
                // certificate blocks. With a count of 2, the first three tokens are used.
                string[] tokensNumCerts = result.Split(deliminatorNumCertsPreceeded, StringSplitOptions.RemoveEmptyEntries);
                if (tokensNumCerts.Length > 0)
                {
                    // tmp[1] is the text after the first '=' in the leading token, parsed as the
                    // certificate count.
                    string[] tmp = tokensNumCerts[0].Trim().Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        expectedNumCerts = int.Parse(tmp[1], CultureInfo.InvariantCulture);
                        //parse cerificates
                        for (int ii = 1; ii <= expectedNumCerts; ii++)
                        {
                            CertificateViewModel newCert = new CertificateViewModel(tokensNumCerts[ii], dispatcher);
                            //Append this cert to the end.
                            certViewModels.Add(newCert);
                        }
                    }
                    catch (FormatException)
                    {
                        // Invalid Output Error 
                    }
                }
            }

            //Fire Event
            if (CertificatesRetrieved != null)
                CertificatesRetrieved((success) ? webServersVM.CertificateList : null);
            // Fires on success and on failure, so listeners can refresh the SSL state either way.
            if (SSLStateRetrieved != null)
                SSLStateRetrieved();
        }

        /// <summary>
        /// A linear scan using ordinal string equality that returns the first certificate whose
        /// path matches. It returns null when nothing matches or the list is empty.
        /// </summary>
        static public CertificateViewModel FindCertificate(ObservableCollection<CertificateViewModel> certList, string certPath)
        {
            CertificateViewModel result = null;
            foreach (CertificateViewModel cert in certList)
            {
                if (cert.CertificatePath == certPath)
                {
                    result = cert;
                    break;
                }
            }
            return result;

        }

        /// <summary>
        /// Zero-based position taken from the instance number in the list reply, minus one. It is a
        /// plain auto-property, so changing it raises no PropertyChanged.
        /// </summary>
        public int CertificateIndex { get; set; }

        #endregion
       
        #region Propeties
        string _certificatePath;
        string _keyPath;
        int _handleNumber;
        string _commonName;
        string _countryName;
        string _stateName;
        string _localityName;
        string _organizationName;
        string _organizationalUnitName;
        string _subjectAltName;
        string _keyUsage;
        int _serialNumber;
        DateTime _notBefore;
        DateTime _notAfter;
        string _certificateText;
        /// <summary>
        /// Used to send the detail reply from RetrieveFullCertificateInfo back to the thread that
        /// owns this object.
        /// </summary>
        private Dispatcher _dispatcher;

        public string CertificatePath
        {
            get { return _certificatePath; }
            set
            {
                if (value != _certificatePath)
                {
                    // The pattern matches any character above 0x7F, so non-ASCII text throws and
                    // the old value is kept. A null value that differs from the current one makes
                    // Regex.Match throw ArgumentNullException.
                    if (Regex.Match(value, "[^\x00-\x7F]").Success)
                    {
                        //Invalid Characters
                        throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                    }
                    _certificatePath = value;
                    OnPropertyChanged("CertificatePath");
                }
            }
        }
        public string KeyPath
        {
            get { return _keyPath; }
            set
            {
                if (value != _keyPath)
                {
                    if (Regex.Match(value, "[^\x00-\x7F]").Success)
                    {
                        //Invalid Characters
                        throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                    }
                    _keyPath = value;
                    OnPropertyChanged("KeyPath");
                }
            }
        }
        /// <summary>
        /// The numeric handle is appended to the details URL by RetrieveFullCertificateInfo.
        /// </summary>
        public int HandleNumber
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
                    if (Regex.Match(value, "[^\x00-\x7F]").Success)
                    {
                        //Invalid Characters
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
                    if (Regex.Match(value, "[^\x00-\x7F]").Success)
                    {
                        //Invalid Characters
                        throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                    }
                    _subjectAltName = value;
                    OnPropertyChanged("SubjectAltName");
                }
            }
        }
        public string KeyUsage
        {
            get { return _keyUsage; }
            set
            {
                if (value != _keyUsage)
                {
                    _keyUsage = value;
                    OnPropertyChanged("KeyUsage");
                }
            }
        }
        /// <summary>
        /// Held as Int32; ParseFullInfo leaves it unchanged when the server's serial does not fit.
        /// </summary>
        public int SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                if (value != _serialNumber)
                {
                    _serialNumber = value;
                    OnPropertyChanged("SerialNumber");
                }
            }
        }
        /// <summary>
        /// Set to UtcNow for a new certificate. A parsed date from ParseFullInfo is converted to
        /// local time (see its NotBefore branch).
        /// </summary>
        public DateTime NotBefore
        {
            get { return _notBefore; }
            set
            {
                if (value != _notBefore)
                {
                    _notBefore = value;
                    OnPropertyChanged("NotBefore");
                }
            }
        }
        public DateTime NotAfter
        {
            get { return _notAfter; }
            set
            {
                if (value != _notAfter)
                {
                    _notAfter = value;
                    OnPropertyChanged("NotAfter");
                }
            }
        }
        /// <summary>
        /// Holds the PEM block from the BEGIN marker through the last END marker, trimmed.
        /// </summary>
        public string CertificateText
        {
            get { return _certificateText; }
            set
            {
                if (value != _certificateText)
                {
                    _certificateText = value;
                    OnPropertyChanged("CertificateText");
                }
            }
        }

        #endregion
        #region Constructor
        /// <summary>
        /// Builds a new, unsaved certificate with defaults and does not contact the server. The
        /// validity is 120 days from now, so SerializeCertificateForPOST gives ValidForDays=120
        /// until the dates are edited.
        /// </summary>
        public CertificateViewModel(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            //Initialize to empty
            this.CertificatePath = String.Empty;
            this.KeyPath = String.Empty;
            this.CertificateIndex = 0;
            this.CertificateText = string.Empty;
            this.KeyUsage = string.Empty;
            this.SerialNumber = 0;
            this.HandleNumber = 0;
            
            //Defaults
            this.CommonName = "NewCertificate";
            // The country defaults to the two-letter code of the machine's current region.
            this.CountryName = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            this.StateName = String.Empty; ;
            this.LocalityName = String.Empty;
            this.OrganizationName = String.Empty;
            this.OrganizationalUnitName = String.Empty;
            this.SubjectAltName = String.Empty;
            this.NotBefore = DateTime.UtcNow;
            this.NotAfter = this.NotBefore + new TimeSpan(120, 0, 0, 0);
        }
        /// <summary>
        /// Constructs a certificate model from a info.
        /// </summary>
        /// <param name="certInfo">This string should be in the form "CertificatePath = Info\r\nKeyfilePath=Info\r\n..."</param>
        public CertificateViewModel(string certInfo, Dispatcher dispatcher)
        {
            // Parses one list block of "field=value" lines and then requests the certificate's
            // details. The HandleString line must be present, or the details request uses handle
            // 0.
            _dispatcher = dispatcher;
            // Only the "\r\n" and "\n\r" pairs separate lines, so text that uses a bare "\n" stays
            // one token and most of its fields go unparsed.
            String[] delimeter = new String[]{"\r\n", "\n\r"};

            string[] tokens = certInfo.Split(delimeter, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                int index = token.IndexOf('=');
                if (index >= 0)
                {
                    string field = token.Substring(0, index).Trim();
                    string value = token.Substring(index + 1).Trim();

                    if (field.Length == 0)
                    {
                        // An empty field name is the number left after "CertificateInstance" was
                        // removed by the split. For example, " = 1" gives an empty field and value
                        // "1", so CertificateIndex becomes 0.
                        CertificateIndex = int.Parse(value,CultureInfo.InvariantCulture) - 1;
                    }
                    else if (field == "HandleString")
                    {
                        // Takes the text after the last '-' in the handle string. Without a '-',
                        // LastIndexOf returns -1, so the whole value is parsed; non-numeric text
                        // throws FormatException.
                        HandleNumber = int.Parse(value.Substring(value.LastIndexOf('-') + 1));
                    }
                    else if (field == "CommonName")
                    {
                        this.CommonName = value;
                    }
                    else if (field == "CertificatePath")
                    {
                        this.CertificatePath = value;
                    }
                    else if (field == "KeyfilePath")
                    {
                        this.KeyPath = value;
                    }
                }
            }
            // The request starts before the constructor returns. The remaining properties fill in
            // later on the dispatcher thread, raising PropertyChanged as they change.
            RetrieveFullCertificateInfo();
        }

        /// <summary>
        /// Only the handle is known. Unset strings stay null and the dates stay DateTime.MinValue
        /// until the details reply is parsed.
        /// </summary>
        public CertificateViewModel(Int32 handleNumber, Dispatcher distpatcher)
        {
            _dispatcher = distpatcher;
            this.HandleNumber = handleNumber;
            RetrieveFullCertificateInfo();
        }

        /// <summary>
        /// Asks the server for this certificate's full details by handle number. A WebException is
        /// swallowed, so on failure the properties simply keep their current values.
        /// </summary>
        private void RetrieveFullCertificateInfo()
        {
            // Get an authenticator 
            var authenticator = NIAuthenticator.Instance;

            //Form call to retrieve cerficiate specific information
            WebRequest certInfoRequest = authenticator.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/server_certs/" + HandleNumber.ToString()));

            certInfoRequest.BeginGetResponse((asyncResult) =>
            {
                WebResponse resp = null;
                Stream respDataStream = null;

                try
                {
                    resp = certInfoRequest.EndGetResponse(asyncResult);
                    respDataStream = resp.GetResponseStream();
                    StreamReader readerDataStream = new StreamReader(respDataStream);
                    string result = readerDataStream.ReadToEnd();

                    // Parsing is queued on the dispatcher because the setters raise
                    // PropertyChanged for bound UI.
                    _dispatcher.BeginInvoke(delegate { ParseFullInfo(result); }); //Switching back to UI thread.
                   
                }
                catch (WebException){}
                finally
                {
                    if (respDataStream != null)
                        respDataStream.Close();
                    if (resp != null)
                        resp.Close();
                }
            }, certInfoRequest);
        }


        /// <summary>
        /// The reply must contain the BEGIN marker after at least one character. With no marker,
        /// IndexOf gives -1; with the marker at 0, CertStart - 1 is -1. Either way a Substring call
        /// throws.
        /// </summary>
        private void ParseFullInfo(String result)
        {
            // The reply is key=value lines followed by a PEM block. CertificateText runs from the
            // BEGIN marker through the last END marker.
            int CertStart = result.IndexOf("-----BEGIN CERTIFICATE-----");
            string cert = result.Substring(CertStart);
            string certEnd = "-----END CERTIFICATE-----";
            cert = cert.Substring(0, cert.LastIndexOf(certEnd) + certEnd.Length);
            this.CertificateText = cert.Trim();

            // CertStart - 1 also drops the single character just before the marker, such as a line
            // break, before the key=value part is split.
            String NonCertInfo = result.Substring(0, CertStart - 1).Trim();
            String[] deliminator = new String[] { "\r\n", "\n\r" };
            string[] tokens = NonCertInfo.Split(deliminator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                int index = token.IndexOf('=');
                if (index >= 0)
                {
                    // Unlike the constructor, the field and value are not trimmed here. A key
                    // written with spaces around '=' matches no branch, and values keep any
                    // surrounding spaces.
                    string field = token.Substring(0, index);
                    string value = token.Substring(index + 1);

                    if (field == "HandleString")
                    {
                        HandleNumber = int.Parse(value.Substring(value.LastIndexOf('-') + 1));
                    }
                    else if (field == "CommonName")
                    {
                        this.CommonName = value;
                    }
                    else if (field == "Filename")
                    {
                        // The key path is derived only when none is set yet, so "certs/server.cer"
                        // gives "certs/server.key". A later KeyfilePath line still overrides it.
                        this.CertificatePath = value;
                        if (string.IsNullOrEmpty(KeyPath))
                            KeyPath = Path.ChangeExtension(this.CertificatePath, ".key");
                    }
                    else if (field == "KeyfilePath")
                    {
                        this.KeyPath = value;
                    }
                    else if (field == "CountryName")
                    {
                        this.CountryName = value;
                    }
                    else if (field == "StateOrProvinceName")
                    {
                        this.StateName = value;
                    }
                    else if (field == "LocalityName")
                    {
                        this.LocalityName = value;
                    }
                    else if (field == "OrganizationName")
                    {
                        this.OrganizationName = value;
                    }
                    else if (field == "OrganizationalUnitName")
                    {
                        this.OrganizationalUnitName = value;
                    }
                    else if (field == "SubjectAltName")
                    {
                        this.SubjectAltName = value;
                    }
                    else if (field == "KeyUsage")
                    {
                        this.KeyUsage = value;
                    }
                    else if (field == "SerialNumber")
                    {
                        // A serial number that does not fit in an Int32 leaves the earlier value in
                        // place.
                        int serialNumber;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out serialNumber))
                        {
                            this.SerialNumber = serialNumber;
                        }
                    }
                    else if (field == "NotBefore")
                    {
                        // Keeps only the text before "GMT". The second format, with two spaces,
                        // accepts a single-digit day padded with an extra space. AssumeUniversal
                        // reads the text as UTC, and without AdjustToUniversal the result comes
                        // back converted to local time.
                        string date = value.Split(new string[] { "GMT" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                        DateTime beforeDate;
                        if (DateTime.TryParseExact(date, new string[] { "MMM d H:mm:ss yyyy", "MMM  d H:mm:ss yyyy" }, CultureInfo.InvariantCulture.DateTimeFormat,
                                                DateTimeStyles.AssumeUniversal, out beforeDate))
                        {
                            this.NotBefore = beforeDate;
                        }
                    }
                    else if (field == "NotAfter")
                    {
                        string date = value.Split(new string[] { "GMT" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                        DateTime afterDate;
                        if (DateTime.TryParseExact(date, new string[] { "MMM d H:mm:ss yyyy", "MMM  d H:mm:ss yyyy" }, CultureInfo.InvariantCulture.DateTimeFormat,
                            DateTimeStyles.AssumeUniversal, out afterDate))
                        {
                            this.NotAfter = afterDate;
                        }
                    }
                }
            }
        }

        #endregion
        #region Downlevel Serialization

        /// <summary>
        /// Builds the form body the server expects for a new certificate.
        /// </summary>
        public string SerializeCertificateForPOST()
        {
            // Each value is form-encoded, so '&', '=' and '%' in it stay part of the value.
            string body = "CommonName=" + HttpUtility.UrlEncode(this.CommonName) + "&";
            body += "CountryName=" + HttpUtility.UrlEncode(this.CountryName) + "&";
            body += "StateOrProvinceName=" + HttpUtility.UrlEncode(this.StateName) + "&";
            body += "LocalityName=" + HttpUtility.UrlEncode(this.LocalityName) + "&";
            body += "OrganizationName=" + HttpUtility.UrlEncode(this.OrganizationName) + "&";
            body += "OrganizationalUnitName=" + HttpUtility.UrlEncode(this.OrganizationalUnitName) + "&";
            body += "SubjectAltName=" + HttpUtility.UrlEncode(this.SubjectAltName) + "&";
            // TimeSpan.Days drops any partial day, so a span of 120 days and 5 hours gives
            // ValidForDays=120. The body ends with "\r\n" rather than another '&'.
            body += "ValidForDays=" + (this.NotAfter - this.NotBefore).Days.ToString() + "\r\n";
            return body;
        }
        #endregion
        #region INotifyPropertyChanged Members
        /// <summary>
        /// Raises the event on the calling thread, so setters that UI binds to should run on the
        /// dispatcher thread, as ParseFullInfo does.
        /// </summary>
        protected virtual void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

    }
}
