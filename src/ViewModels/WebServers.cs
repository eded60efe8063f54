namespace NationalInstruments.Web.WebServerConfig.ViewModels 
{
    using System;
    using System.Collections.ObjectModel;
    using System.Net;
    using System.ComponentModel;
    using System.IO;
    using System.Xml.Serialization;
    using NationalInstruments.Web.WebServerConfig.Dialogs;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using NationalInstruments.WIF.Utils;
    using System.Globalization;
    using System.Windows.Browser;
    using NationalInstruments.Web.WebServerConfig.Models;
    using System.Windows.Threading;

    /// <summary>
    /// WebServers class.  Provides interaction with the WebServicesConfig web service.
    /// </summary>
    public class WebServers : INotifyPropertyChanged
    {
        public delegate void SSLStateRetrievedCallback();
        public event SSLStateRetrievedCallback SSLStateRetrieved;
        public delegate void ToggleServersCompleteEvent(HttpStatusCode responseCode, object state);
        ObservableCollection<CertificateViewModel> _certificateList = new ObservableCollection<CertificateViewModel>();
        ObservableCollection<OpenCsrViewModel> _openCsrList = new ObservableCollection<OpenCsrViewModel>();

        /// <summary>
        /// CertificateList
        /// </summary>
        public ObservableCollection<CertificateViewModel> CertificateList
        {
            get { return _certificateList; }
        }

        public ObservableCollection<OpenCsrViewModel> OpenCsrList
        {
            get { return _openCsrList; }
        }

        ApplicationWebServerSettingsViewModel _applicationWebServerSettings;

        /// <summary>
        /// ApplicationWebServerSettings
        /// </summary>
        public ApplicationWebServerSettingsViewModel ApplicationWebServerSettings
        {
            get
            {
                return _applicationWebServerSettings;
            }
            private set
            {
                if (value != _applicationWebServerSettings)
                {
                    _applicationWebServerSettings = value;
                    OnPropertyChanged("ApplicationWebServerSettings");
                }
            }
        }
        ApplicationWebServerSettingsViewModel _applicationWebServer64Settings;

        /// <summary>
        /// ApplicationWebServer64Settings
        /// </summary>
        public ApplicationWebServerSettingsViewModel ApplicationWebServer64Settings
        {
            get
            {
                return _applicationWebServer64Settings;
            }
            private set
            {
                if (value != _applicationWebServer64Settings)
                {
                    _applicationWebServer64Settings = value;
                    OnPropertyChanged("ApplicationWebServer64Settings");
                }
            }
        }

        SystemWebServerSettingsViewModel _systemWebServerSettings;

        /// <summary>
        /// SystemWebServerSettings
        /// </summary>
        public SystemWebServerSettingsViewModel SystemWebServerSettings
        {
            get
            {
                return _systemWebServerSettings;
            }
            private set
            {
                if (value != _systemWebServerSettings)
                {
                    _systemWebServerSettings = value;
                    OnPropertyChanged("SystemWebServerSettings");
                }
            }
        }

        bool _is32BitApplicationWebServerInstalled;
        /// <summary>
        /// At least one application server is installed
        /// </summary>
        public bool IsApplicationWebServerInstalled
        {
            get
            {
                // Installed means either the 32-bit or the 64-bit flag is set. The value is
                // derived and never stored.
                return _is32BitApplicationWebServerInstalled || _is64BitApplicationWebServerInstalled;
            }
            // The assigned value is ignored. The setter only raises the change notification so
            // bindings re-read the derived getter.
            set
            {
                OnPropertyChanged("IsApplicationWebServerInstalled");
            }
        }

        /// <summary>
        /// AreBothApplicationWebServersInstalled
        /// </summary>
        public bool AreBothApplicationWebServersInstalled
        {
            get
            {
                return _is32BitApplicationWebServerInstalled && _is64BitApplicationWebServerInstalled;
            }
        }

        /// <summary>
        /// Is32BitApplicationWebServerInstalled
        /// </summary>
        public bool Is32BitApplicationWebServerInstalled
        {
            get { return _is32BitApplicationWebServerInstalled; }
            set
            {
                if (value != _is32BitApplicationWebServerInstalled)
                {
                    _is32BitApplicationWebServerInstalled = value;

                    OnPropertyChanged("Is32BitApplicationWebServerInstalled");
                    // This raises the IsApplicationWebServerInstalled notification; the assigned
                    // value has no effect. AreBoth changes together with each single flag, so it
                    // is notified here too.
                    IsApplicationWebServerInstalled = value;
                    OnPropertyChanged("AreBothApplicationWebServersInstalled");
                }
            }
        }

        bool _is32BitApplicationWebServerEnabled;

        /// <summary>
        /// Is32BitApplicationWebServerEnabled
        /// </summary>
        public bool Is32BitApplicationWebServerEnabled
        {
            get { return _is32BitApplicationWebServerEnabled; }
            set
            {
                if (value != _is32BitApplicationWebServerEnabled)
                {
                    _is32BitApplicationWebServerEnabled = value;
                    OnPropertyChanged("Is32BitApplicationWebServerEnabled");
                }
            }
        }

        bool _is64BitApplicationWebServerInstalled;

        /// <summary>
        /// Is64BitApplicationWebServerInstalled
        /// </summary>
        public bool Is64BitApplicationWebServerInstalled
        {
            get { return _is64BitApplicationWebServerInstalled; }
            set
            {
                if (value != _is64BitApplicationWebServerInstalled)
                {
                    _is64BitApplicationWebServerInstalled = value;

                    OnPropertyChanged("Is64BitApplicationWebServerInstalled");
                    // Same as the 32-bit setter: the assignment only raises the notification for
                    // the derived property.
                    IsApplicationWebServerInstalled = value;
                    OnPropertyChanged("AreBothApplicationWebServersInstalled");
                }
            }
        }

        bool _is64BitApplicationWebServerEnabled;

        /// <summary>
        /// Is64BitApplicationWebServerEnabled
        /// </summary>
        public bool Is64BitApplicationWebServerEnabled
        {
            get { return _is64BitApplicationWebServerEnabled; }
            set
            {
                if (value != _is64BitApplicationWebServerEnabled)
                {
                    _is64BitApplicationWebServerEnabled = value;
                    OnPropertyChanged("Is64BitApplicationWebServerEnabled");
                }
            }
        }

        /// <summary>
        /// Instance of the Authenticator object for going through NIAuthentication
        /// </summary>
        private ni.auth.client.NIAuthenticator _authClient = ni.auth.client.NIAuthenticator.Instance;

        DependencyObject _syncObject;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="syncObject">This DependencyObject is used for synchronizing the async posts with the UI thread</param>
        public WebServers(DependencyObject syncObject)
        {
            _syncObject = syncObject;
            // All three settings view models share the same CertificateList instance. Certificates
            // added or removed here are therefore seen by each of them.
            _applicationWebServerSettings = new ApplicationWebServerSettingsViewModel(_syncObject, CertificateList,
                "Application");
            _applicationWebServer64Settings = new ApplicationWebServerSettingsViewModel(_syncObject, CertificateList,
                "Application64");
            _systemWebServerSettings = new SystemWebServerSettingsViewModel(_syncObject, CertificateList);
        }

        /// <summary>
        /// Call Init() to set up the viewmodel.  This function issues the request to get the initial webserver data.
        /// </summary>
        public void Init()
        {
            // The three requests are issued at once and complete in no fixed order. This catch
            // only covers errors raised while issuing them; their callbacks report their own.
            try
            {
                GetSSLState();
                GetInstalledWebServers();
                GetSystemWebServerConfig();
            }
            catch (WebException webEx)
            {
                HandleWebException(webEx);
            }
        }

        /// <summary>
        /// This function asks the server for its SSL state. HTTP or HTTPS
        /// </summary>
        void GetSSLState()
        {
            WebRequest sslStateRequest = _authClient.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSysAdmin/SSLInstalled"));
            sslStateRequest.BeginGetResponse(delegate(IAsyncResult asyncResult)
            {
                WebResponse response = EndGetResponseOrReport(sslStateRequest, asyncResult);
                if (response == null) return;
                Stream responseStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(responseStream);

                string responseString = sr.ReadToEnd();
                // Any body containing "true" anywhere counts as installed.
                // GetApplicationWebServerEnabled instead needs the body to be exactly "true".
                bool sslInstalled = responseString.Contains("true");
                // Response callbacks run off the UI thread, so bound view-model properties are
                // changed through the dispatcher.
                _syncObject.Dispatcher.BeginInvoke(
                    delegate()
                    {
                        // One SSL state applies to all three servers. The notifications below make
                        // bindings re-read the nested SSLInstalled values.
                        _applicationWebServerSettings.SSLInstalled =
                        _applicationWebServer64Settings.SSLInstalled =
                            _systemWebServerSettings.SSLInstalled = sslInstalled;
                        OnPropertyChanged("SystemWebServerSettings");
                        OnPropertyChanged("ApplicationWebServerSettings");
                        OnPropertyChanged("ApplicationWebServer64Settings");
                    });

                // When SSL is installed, this method does not raise SSLStateRetrieved itself. The
                // certificate and signing-request lists are fetched instead.
                if (sslInstalled)
                {
                    CertificateViewModel.GetInstalledCertificates(this, _syncObject.Dispatcher);
                    OpenCsrViewModel.GetOpenCsrs(this, _syncObject.Dispatcher);
                }
                else if (SSLStateRetrieved != null)
                {
                    _syncObject.Dispatcher.BeginInvoke(
                        delegate()
                        {
                            SSLStateRetrieved();
                        });
                }
            },
            sslStateRequest);
        }

        /// <summary>
        /// Ends one of the start-up requests. A failed request is reported through
        /// HandleWebException and gives null, so its callback stops there.
        /// </summary>
        WebResponse EndGetResponseOrReport(WebRequest request, IAsyncResult asyncResult)
        {
            try
            {
                return request.EndGetResponse(asyncResult);
            }
            catch (WebException webException)
            {
                HandleWebException(webException);
                return null;
            }
        }

        /// <summary>
        /// Looks at the list of web servers on the machine to determine what webservers are installed and running.
        /// </summary>
        void GetInstalledWebServers()
        {
            WebRequest installedWebServersRequest = _authClient.CreateWebRequest(
                new Uri(App.HttpScheme + App.ServerIP + "/LVWSSysAdmin/WebServers"));
            installedWebServersRequest.BeginGetResponse(delegate(IAsyncResult asyncResult)
            {
                WebResponse response = EndGetResponseOrReport(installedWebServersRequest, asyncResult);
                if (response == null) return;
                Stream responseStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(responseStream);
                string responseString = sr.ReadToEnd();

                _syncObject.Dispatcher.BeginInvoke(
                    delegate()
                    {
                        // This callback requires _syncObject to be the WebServerConfigControl. Its
                        // radio buttons, grids and panels are used directly below.
                        WebServerConfigControl uiObj = _syncObject as WebServerConfigControl;
                        // The server returns one server name per CRLF-terminated line, and blank
                        // lines are ignored.
                        string[] webServers = responseString.Split(new string[] { "\r\n" },
                            StringSplitOptions.RemoveEmptyEntries);
                        foreach (string webServer in webServers)
                        {
                            // The server appends a '+' character to the currently enabled
                            // application server.  We reference this '+' when determining if
                            // we are configuring the correct server on the machine.
                            string server = webServer.Trim();
                            // The '+' must be the very last character of the raw line, before
                            // trimming. For example, "Application64+" gives server
                            // "Application64", marked both enabled and installed, while
                            // "Application" alone is only marked installed.
                            if (webServer.EndsWith("+"))
                            {
                                server = webServer.Substring(0, webServer.Length - 1).Trim();

                                if (server == "Application")
                                {
                                    Is32BitApplicationWebServerEnabled = true;

                                    // IsDisabled is cleared before GetApplicationWebServerConfig
                                    // runs for this same line. That config callback only shows
                                    // settings and fetches the enabled state when IsDisabled is
                                    // false.
                                    ApplicationWebServerSettings.IsDisabled = false;
                                    uiObj._radio32Bit.IsChecked = true;
                                    uiObj._applicationServerGeneralSettingsGrid.DataContext =
                                        uiObj._applicationServerAdvancedSettingsGrid.DataContext =
                                        ApplicationWebServerSettings;
                                }
                                else if (server == "Application64")
                                {
                                    Is64BitApplicationWebServerEnabled = true;

                                    ApplicationWebServer64Settings.IsDisabled = false;
                                    uiObj._radio64Bit.IsChecked = true;
                                    uiObj._applicationServerGeneralSettingsGrid.DataContext =
                                        uiObj._applicationServerAdvancedSettingsGrid.DataContext =
                                        ApplicationWebServer64Settings;
                                }
                            }

                            // The name is checked again outside the '+' branch, so every listed
                            // server is marked installed and its config fetched, enabled or not.
                            if (server == "Application64")
                            {
                                Is64BitApplicationWebServerInstalled = true;
                                GetApplicationWebServerConfig(ApplicationWebServer64Settings);
                            }
                            else if (server == "Application")
                            {
                                Is32BitApplicationWebServerInstalled = true;
                                GetApplicationWebServerConfig(ApplicationWebServerSettings);
                            }
                        }

                        // Reveal the app server selection UI if both servers are installed
                        // otherwise, keep the combobox hidden.  This method needs to be called
                        // after GetApplicationWebServerConfig.
                        if (AreBothApplicationWebServersInstalled)
                        {
                            uiObj._appServerSelectStack.Visibility = Visibility.Visible;
                        }

                        // Wire up the RadioButton CheckedChanged events that are used to populate
                        // the UI with the corresponding app server.
                        uiObj._radio32Bit.Checked += new System.Windows.RoutedEventHandler(uiObj.AppServerToggleRadioButtonChecked);
                        uiObj._radio64Bit.Checked += new System.Windows.RoutedEventHandler(uiObj.AppServerToggleRadioButtonChecked);
                    });
            },
            installedWebServersRequest);
        }

        /// <summary>
        /// Gets a web server's configuration.
        /// </summary>
        /// <param name="settings">The server to retrieve the configuration for.</param>
        void GetApplicationWebServerConfig(ApplicationWebServerSettingsViewModel settings)
        {
            // wrap this flow in try/finally to clean up resource usage (even though we don't have resources with this request)
            WebResponse response = null;
            Stream responseStream = null;
            try
            {
                // Connect to the system controller and request the ViM/HTTPS servers configuration.
                WebRequest configRequest = _authClient.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSysAdmin/WebServers/" + settings.ServerId + "/Config"));
                configRequest.BeginGetResponse(delegate(IAsyncResult asyncResult)
                {
                    response = configRequest.EndGetResponse(asyncResult);
                    responseStream = response.GetResponseStream();
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(Models.WebServerConfigModel));
                    Models.WebServerConfigModel model = xmlSerializer.Deserialize(responseStream) as Models.WebServerConfigModel;

                    _syncObject.Dispatcher.BeginInvoke(delegate()
                    {
                        settings.Initialize(model);
                        // The enabled state and the UI binding are only set up for a server whose
                        // IsDisabled is false. Of the two application servers, only the one listed
                        // with '+' is cleared in GetInstalledWebServers.
                        if (!settings.IsDisabled)
                        {
                            WebServerConfigControl uiObject = _syncObject as WebServerConfigControl;
                            // The first virtual-host entry is selected before the grids are
                            // rebound to these settings. This is skipped when the list box is
                            // empty.
                            if (uiObject != null && uiObject._vhListBox.Items != null && uiObject._vhListBox.Items.Count > 0)
                            {
                                uiObject._vhListBox.SelectedIndex = 0;
                                uiObject._applicationServerGeneralSettingsGrid.DataContext = settings;
                                uiObject._applicationServerAdvancedSettingsGrid.DataContext = settings;
                            }
                            GetApplicationWebServerEnabled(settings);
                        }
                    });
                },
                configRequest);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (responseStream != null)
                {
                    responseStream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        void GetSystemWebServerConfig()
        {
            // wrap this flow in try/finally to clean up resource usage (even though we don't have resources with this request)
            WebResponse response = null;
            Stream responseStream = null;
            // Initializing is raised on the system settings while the request is being issued.
            SystemWebServerSettings.Initializing = true;
            try
            {
                // Connect to the system controller and request the ViM/HTTPS servers configuration.
                WebRequest configRequest = _authClient.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSysAdmin/WebServers/System/Config"));
                configRequest.BeginGetResponse(delegate(IAsyncResult asyncResult)
                {
                    response = EndGetResponseOrReport(configRequest, asyncResult);
                    if (response == null) return;
                    responseStream = response.GetResponseStream();
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(Models.WebServerConfigModel));
                    Models.WebServerConfigModel model = xmlSerializer.Deserialize(responseStream) as Models.WebServerConfigModel;

                    _syncObject.Dispatcher.BeginInvoke(delegate()
                    {
                        SystemWebServerSettings.Initialize(model);
                    });
                },
                configRequest);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (responseStream != null)
                {
                    responseStream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
                SystemWebServerSettings.Initializing = false;
            }
        }


        void GetApplicationWebServerEnabled(ApplicationWebServerSettingsViewModel settings)
        {
            // wrap this flow in try/finally to clean up resource usage (even though we don't have resources with this request)
            WebResponse response = null;
            Stream responseStream = null;
            try
            {
                // Connect to the server and get the settings for the application server.
                WebRequest enabledRequest = _authClient.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSysAdmin/WebServers/"
                    + settings.ServerId + "/IsEnabled"));
                enabledRequest.BeginGetResponse(delegate(IAsyncResult asyncResult)
                {
                    response = enabledRequest.EndGetResponse(asyncResult);
                    responseStream = response.GetResponseStream();
                    TextReader textReader = new StreamReader(responseStream);
                    string result = textReader.ReadToEnd();

                    _syncObject.Dispatcher.BeginInvoke(
                        delegate()
                        {
                            // The value comes from the server rather than the user, so it is
                            // assigned with Initializing raised on the settings view model.
                            settings.Initializing = true;
                            // Only an exact body of "true" enables the server. "True", or "true"
                            // followed by a line break, reads as disabled.
                            settings.IsEnabled = (result == "true");
                            settings.Initializing = false;
                        });
                },
                enabledRequest);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (responseStream != null)
                {
                    responseStream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Displays a Dialog Box for the user to create a new self signed certificate.
        /// </summary>
        public void CreateNewSelfSignedCertificate()
        {
            CertificateViewModel certificateViewModel = new CertificateViewModel(_syncObject.Dispatcher);

            NewCertificateDialog newCertificateDialog = new NewCertificateDialog(certificateViewModel);
            newCertificateDialog.Title = StringLibrary.NewCertificateDialogTitleText;
            newCertificateDialog.Closed += new EventHandler(CreateNewCertificateDialogClosed);
            newCertificateDialog.Show();
        }

        /// <summary>
        /// Deletes a certificate from the list on the server.
        /// </summary>
        /// <param name="certificateViewModel">The certificate to delete.</param>
        public void DeleteCertificate(CertificateViewModel certificateViewModel)
        {
            WebRequest deleteCertRequest = ni.auth.client.NIAuthenticator.Instance.CreateWebRequest(
                new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/server_certs/" + certificateViewModel.HandleNumber.ToString()));
            // The entry is removed from the local list only after the server accepts the DELETE.
            // On a WebException it stays listed and an error is shown.
            deleteCertRequest.Method = "DELETE";
            deleteCertRequest.BeginGetResponse(delegate(IAsyncResult asyncResult)
            {
                // since we don't read the response from the server it is necessary to close the connection explicitly
                // wrap this flow in try/finally to clean up resource usage (even though we don't have resources with this request)
                WebResponse resp = null;
                try
                {
                    resp = deleteCertRequest.EndGetResponse(asyncResult);
                    _syncObject.Dispatcher.BeginInvoke(delegate()
                    {
                        // Runs on the UI thread because the list is bound to the view.
                        _certificateList.Remove(certificateViewModel);
                    });
                }
                catch (WebException webException)
                {
                    HandleWebException(webException);
                }
                finally
                {
                    if (resp != null)
                    {
                        resp.Close();
                    }
                }
            },
            deleteCertRequest);
        }

        /// <summary>
        /// Called when the dialog box to create a new certificate closes.  Issues the POST to the server
        /// if the dialog's parameters are valid.
        /// </summary>
        /// <param name="sender">The NewCertificateDialog that was closed.</param>
        /// <param name="e">EventArgs</param>
        void CreateNewCertificateDialogClosed(object sender, EventArgs e)
        {
            NewCertificateDialog dialog = sender as NewCertificateDialog;
            // A dialog closed without an explicit result counts as cancelled, and no POST is sent.
            if (dialog.DialogResult ?? false) // treat null as false
            {
                // The dialog's Context is the CertificateViewModel passed to it in
                // CreateNewSelfSignedCertificate.
                POSTCreateNewCertificate(dialog.Context as CertificateViewModel);
            }
        }

        /// <summary>
        /// Issues the POST to create a new certificate on the server.
        /// </summary>
        /// <param name="certificateViewModel">The certificate parameters for this request.</param>
        void POSTCreateNewCertificate(CertificateViewModel certificateViewModel)
        {
            string postData = certificateViewModel.SerializeCertificateForPOST();
            WebRequest newCertRequest = ni.auth.client.NIAuthenticator.Instance.CreateWebRequest(
                new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/server_certs"));
            newCertRequest.Method = "POST";
            newCertRequest.ContentType = "application/x-www-form-urlencoded";
            // The body has to be written through the request stream before BeginGetResponse is
            // issued. That is why the response request is started inside this callback.
            newCertRequest.BeginGetRequestStream(delegate(IAsyncResult asyncResult)
            {
                Stream requestStream = newCertRequest.EndGetRequestStream(asyncResult);
                StreamWriter sw = new StreamWriter(requestStream);
                sw.Write(postData);
                sw.Flush();
                sw.Close();
                requestStream.Close();
                newCertRequest.BeginGetResponse(CreateNewCertificateComplete, newCertRequest);
            },
            newCertRequest);
        }

        /// <summary>
        /// Called when the server responds to the CreateNewCertificate POST is called.
        /// </summary>
        /// <param name="asyncResult">Async state</param>
        void CreateNewCertificateComplete(IAsyncResult asyncResult)
        {
            WebRequest req = asyncResult.AsyncState as WebRequest;
            if (req != null)
            {
                WebResponse resp = null;
                Stream respStream = null;
                try
                {
                    resp = req.EndGetResponse(asyncResult);
                    respStream = resp.GetResponseStream();
                    StreamReader sr = new StreamReader(respStream);
                    string inputData = sr.ReadToEnd();
                    // The body is read as "key=value" lines separated by either "\r\n" or "\n\r",
                    // with empty lines dropped.
                    string[] sourceData = inputData.Split(new string[] { "\r\n", "\n\r" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string keyVal in sourceData)
                    {
                        if (keyVal.Contains("HandleNumber"))
                        {
                            // The handle is the text after the first '='. For example,
                            // "HandleNumber=12" gives 12. Every line containing "HandleNumber"
                            // adds one certificate.
                            string[] split = keyVal.Split(new char[] { '=' });
                            int handleNumber = Int32.Parse(split[1], CultureInfo.InvariantCulture);

                            CertificateViewModel newCertificate = new CertificateViewModel(handleNumber, _syncObject.Dispatcher);

                            _syncObject.Dispatcher.BeginInvoke(delegate()
                            {
                                CertificateList.Add(newCertificate);
                            });
                        }
                    }
                }
                catch (WebException we)
                {
                    HttpWebResponse errorResp = we.Response as HttpWebResponse;
                    string errorMessage = we.Message;
                    // Check that the web response is not NULL
                    if (errorResp != null)
                    {
                        // Get Response stream
                        Stream errorStream = errorResp.GetResponseStream();
                        // NULL check is needed, when server is shutdown
                        errorMessage = (errorStream != null) ? 
                        (new StreamReader(errorStream)).ReadToEnd() : "Unknown error";                  
                    }

                    _syncObject.Dispatcher.BeginInvoke(delegate()
                    {
                        MessageBox.Show(StringLibrary.NewCertificateErrorDialogText + ": " + errorMessage,
                            StringLibrary.NewCertificateDialogTitleText, MessageBoxButton.OK);
                    });
                }
                catch (FormatException)
                {
                    // bad handle number data
                }
                finally
                {
                    if (respStream != null)
                    {
                        respStream.Close();
                    }
                    if (resp != null)
                    {
                        resp.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Displays a Dialog Box for the user to create a new open CSR for a system managed CA.
        /// </summary>
        public void CreateNewCsr()
        {
            OpenCsrViewModel csrViewModel = new OpenCsrViewModel(_syncObject.Dispatcher);

            NewCertificateDialog newCertificateDialog = new NewCertificateDialog(csrViewModel);
            newCertificateDialog.Title = StringLibrary.GenerateCertificateSigningRequestButtonText;
            newCertificateDialog.Closed += new EventHandler(CreateNewCsrDialogClosed);
            newCertificateDialog.Show();
        }

        /// <summary>
        /// Deletes a certificate signing request from the list on the server.
        /// </summary>
        /// <param name="csrViewModel">The certificate signing request to delete.</param>
        public void DeleteCsr(OpenCsrViewModel csrViewModel)
        {
            WebRequest deleteCsrRequest = ni.auth.client.NIAuthenticator.Instance.CreateWebRequest(
                new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/open_csrs/" + csrViewModel.HandleNumber.ToString()));
            // As with certificates, the signing request leaves the local list only after the
            // server accepts the DELETE.
            deleteCsrRequest.Method = "DELETE";
            deleteCsrRequest.BeginGetResponse(delegate(IAsyncResult asyncResult)
            {
                // since we don't read the response from the server it is necessary to close the connection explicitly
                // wrap this flow in try/finally to clean up resource usage (even though we don't have resources with this request)
                WebResponse resp = null;
                try
                {
                    resp = deleteCsrRequest.EndGetResponse(asyncResult);
                    _syncObject.Dispatcher.BeginInvoke(delegate()
                    {
                        _openCsrList.Remove(csrViewModel);
                    });
                }
                catch (WebException webException)
                {
                    HandleWebException(webException);
                }
                finally
                {
                    if (resp != null)
                    {
                        resp.Close();
                    }
                }
            },
            deleteCsrRequest);
        }

        /// <summary>
        /// Called when the dialog box to create a new certificate signing request closes.  Issues the POST to the server
        /// if the dialog's parameters are valid.
        /// </summary>
        /// <param name="sender">The NewCertificateDialog that was closed.</param>
        /// <param name="e">EventArgs</param>
        void CreateNewCsrDialogClosed(object sender, EventArgs e)
        {
            NewCertificateDialog dialog = sender as NewCertificateDialog;
            if (dialog.DialogResult ?? false) // treat null as false
            {
                // The dialog's Context is the OpenCsrViewModel passed to it in CreateNewCsr.
                POSTCreateNewCsr(dialog.Context as OpenCsrViewModel);
            }
        }

        /// <summary>
        /// Issues the POST to create a new certificate signing request on the server.
        /// </summary>
        /// <param name="openCsrViewModel">The certificate signing request parameters for this request.</param>
        void POSTCreateNewCsr(OpenCsrViewModel openCsrViewModel)
        {
            string postData = openCsrViewModel.SerializeCsrForPOST();
            WebRequest newCsrRequest = ni.auth.client.NIAuthenticator.Instance.CreateWebRequest(
                new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/open_csrs"));
            newCsrRequest.Method = "POST";
            newCsrRequest.ContentType = "application/x-www-form-urlencoded";
            newCsrRequest.BeginGetRequestStream(delegate(IAsyncResult asyncResult)
            {
                Stream requestStream = newCsrRequest.EndGetRequestStream(asyncResult);
                StreamWriter sw = new StreamWriter(requestStream);
                sw.Write(postData);
                sw.Flush();
                sw.Close();
                requestStream.Close();
                newCsrRequest.BeginGetResponse(CreateNewCsrComplete, newCsrRequest);
            },
            newCsrRequest);
        }

        /// <summary>
        /// Called when the server responds to the NewCsr POST is called.
        /// </summary>
        /// <param name="asyncResult">Async state</param>
        void CreateNewCsrComplete(IAsyncResult asyncResult)
        {
            WebRequest req = asyncResult.AsyncState as WebRequest;
            if (req != null)
            {
                WebResponse resp = null;
                Stream respStream = null;
                try
                {
                    resp = req.EndGetResponse(asyncResult);
                    respStream = resp.GetResponseStream();
                    StreamReader sr = new StreamReader(respStream);
                    string inputData = sr.ReadToEnd();
                    // The same "key=value" line format as the certificate response. For example,
                    // "HandleNumber=7" adds an open signing request with handle 7.
                    string[] sourceData = inputData.Split(new string[] { "\r\n", "\n\r" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string keyVal in sourceData)
                    {
                        if (keyVal.Contains("HandleNumber"))
                        {
                            string[] split = keyVal.Split(new char[] { '=' });
                            int handleNumber = Int32.Parse(split[1], CultureInfo.InvariantCulture);

                            OpenCsrViewModel newCsr = new OpenCsrViewModel(handleNumber, _syncObject.Dispatcher);

                            _syncObject.Dispatcher.BeginInvoke(delegate()
                            {
                                OpenCsrList.Add(newCsr);
                            });
                        }
                    }
                }
                catch (WebException we)
                {
                    HttpWebResponse errorResp = we.Response as HttpWebResponse;
                    string errorMessage = we.Message;
                    // Check that the web response is not NULL
                    if (errorResp != null)
                    {
                        // Get Response stream
                        Stream errorStream = errorResp.GetResponseStream();
                        // NULL check is needed, when server is shutdown
                        errorMessage = (errorStream != null) ?
                        (new StreamReader(errorStream)).ReadToEnd() : "Unknown error";                  
                    }

                    _syncObject.Dispatcher.BeginInvoke(delegate()
                    {
                        MessageBox.Show(StringLibrary.NewCsrErrorDialogText + ": " + errorMessage, StringLibrary.NewCsrErrorDialogTitleText, MessageBoxButton.OK);
                    });
                }
                catch (FormatException)
                {
                    // bad handle number data
                }
                finally
                {
                    if (respStream != null)
                    {
                        respStream.Close();
                    }
                    if (resp != null)
                    {
                        resp.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Issues a request to install a certificate previously wrapped up as a request.
        /// </summary>
        /// <param name="csr"></param>
        public void InstallCertificate(OpenCsrViewModel csr)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Certificate Files|*.crt;*.cer|All Files|*.*";
            // FilterIndex is 1-based, so this preselects the certificate file filter.
            openFileDialog.FilterIndex = 1;
            bool? result = openFileDialog.ShowDialog();

            if (result ?? false) // treat null as false
            {
                FileInfo file = openFileDialog.File;
                // The file is read completely before the request is created. The upload callback
                // uses only the resulting string.
                StreamReader sr = file.OpenText();
                string certificate = sr.ReadToEnd();
                sr.Close();

                WebRequest installRequest = _authClient.CreateWebRequest(
                    new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/open_csrs/" + csr.HandleNumber.ToString()));
                installRequest.Method = "PUT";
                installRequest.ContentType = "application/x-www-form-urlencoded";
                installRequest.BeginGetRequestStream(delegate(IAsyncResult asyncResult)
                {
                    Stream requestStream = installRequest.EndGetRequestStream(asyncResult);
                    StreamWriter sw = new StreamWriter(requestStream);
                    // The body is a single form field, CertificateFile=<encoded certificate text>.
                    sw.Write("CertificateFile=");
                    // The certificate text is URL-encoded because it goes into a form-encoded
                    // body. Characters such as '+', '/', '=' and line breaks would otherwise be
                    // read as form syntax.
                    string data = HttpUtility.UrlEncode(certificate);
                    sw.Write(data);
                    sw.Flush();
                    requestStream.Close();
                    installRequest.BeginGetResponse(InstallCertificateComplete, new InstallCertificateArgs { Request = installRequest, Csr = csr });
                },
                installRequest);
            }
        }

        class InstallCertificateArgs
        {
            public WebRequest Request { get; set; }
            public OpenCsrViewModel Csr { get; set; }
        }

        /// <summary>
        /// Completion routine for Install Certificate
        /// </summary>
        /// <param name="asyncResult"></param>
        void InstallCertificateComplete(IAsyncResult asyncResult)
        {
            InstallCertificateArgs args = asyncResult.AsyncState as InstallCertificateArgs;
            WebResponse resp = null;

            try
            {
                resp = args.Request.EndGetResponse(asyncResult);
                _syncObject.Dispatcher.BeginInvoke(delegate()
                {
                    // After a certificate is installed, the signing request is dropped from the
                    // open list. The whole certificate list is then cleared and fetched again,
                    // because this response is not read for the new certificate's handle.
                    _openCsrList.Remove(args.Csr);
                    _certificateList.Clear();
                    CertificateViewModel.GetInstalledCertificates(this, _syncObject.Dispatcher);
                });
            }
            catch (WebException webException)
            {
                HandleWebException(webException);
            }
            finally
            {
                if (resp != null)
                {
                    resp.Close();
                }
            }
        }

        public void ToggleAppServers(ToggleServersCompleteEvent callback, string bitness, object state)
        {
            WebRequest toggleRequest = _authClient.CreateWebRequest(
                new Uri(App.HttpScheme + App.ServerIP + "/LVWSSysAdmin/ToggleAppServers"));
            toggleRequest.Method = "POST";
            toggleRequest.BeginGetResponse(delegate(IAsyncResult asyncResult)
            {
                try
                {
                    toggleRequest.EndGetResponse(asyncResult);
                    // The callback runs on the response thread, not the UI thread. It is called
                    // before the enabled state is re-read.
                    callback(HttpStatusCode.OK, state);

                    // Bitness only chooses which view model gets its enabled state re-read
                    // afterwards; it is not sent in the request. "32" selects the 32-bit settings,
                    // and any other value selects the 64-bit settings.
                    GetApplicationWebServerEnabled(bitness == "32" ?
                        ApplicationWebServerSettings : ApplicationWebServer64Settings);
                }
                catch (WebException webEx)
                {
                    HandleWebException(webEx);

                    HttpWebResponse response = webEx.Response as HttpWebResponse;
                    // A failure with no HTTP response is reported to the callback as NotFound.
                    // HandleWebException has already queued its own message box, so the user sees
                    // that as well.
                    HttpStatusCode responseCode = response != null ? response.StatusCode : HttpStatusCode.NotFound;
                    callback(responseCode, state);
                }
            },
            toggleRequest);
        }

        /// <summary>
        /// Compares the UI values with those in the system controller for the VI Server and posts
        /// changes where appropriate.
        /// </summary>
        public void ApplySystemServerChanges()
        {
            // Create a new model that we'll push our changes into

            WebServerConfigModel configModel = new WebServerConfigModel();
            // A fresh model is filled with the pending changes from the view model and then posted
            // as XML.
            SystemWebServerSettings.PushChangesIntoModel(configModel);

            POSTServerConfig(configModel, SystemWebServerSettings);
        }

        /// <summary>
        /// Compares the UI values with those in the system controller for the ApplicationWebServer and posts
        /// changes where appropriate.
        /// </summary>
        /// <param name="settings">ViewModel with the new configuration data</param>
        public void ApplyApplicationServerChanges(ApplicationWebServerSettingsViewModel settings)
        {
            // Create a new model that we'll push our changes into

            WebServerConfigModel configModel = new WebServerConfigModel();
            settings.PushChangesIntoModel(configModel);

            POSTServerConfig(configModel, settings);
        }

        public void POSTServerConfig(WebServerConfigModel model, SharedWebServerSettings viewModel)
        {
            WebRequest configPost = _authClient.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSysAdmin/WebServers/"
                + viewModel.ServerId + "/Config"));
            configPost.Method = "POST";
            configPost.ContentType = "text/xml";

            configPost.BeginGetRequestStream(delegate(IAsyncResult asyncResult)
            {
                Stream requestStream = configPost.EndGetRequestStream(asyncResult);
                

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(WebServerConfigModel));
                // The model is serialized straight into the request body as text/xml.
                xmlSerializer.Serialize(requestStream, model);

                requestStream.Flush();
                requestStream.Close();

                // The config post never has a wait dialog, so WaitDlg is null along this whole
                // chain.
                configPost.BeginGetResponse(POSTServerConfigComplete, 
                    new PostConfigCompleteArgs { PostRequest = configPost, ViewModel = viewModel, WaitDlg = null });
            },
            configPost);
        }

        void POSTServerConfigComplete(IAsyncResult asyncResult)
        {
            PostConfigCompleteArgs args = asyncResult.AsyncState as PostConfigCompleteArgs;
            WebRequest r = args.PostRequest;
            SharedWebServerSettings viewModel = args.ViewModel;

            if (r != null)
            {
                try
                {
                    r.EndGetResponse(asyncResult);
                    // This is an exact type match, so a subclass of
                    // ApplicationWebServerSettingsViewModel takes the system-server branch.
                    if (viewModel.GetType() == typeof(ApplicationWebServerSettingsViewModel))
                    {
                        // Only call POSTServerEnabled() if the user has "clicked" the isEnabled check box (onClick)
                        if (viewModel.IsEnabledChanged)
                        {
                            // For an application server whose enabled flag changed, the enabled
                            // state is posted next. ConfigChangePosted, ClearChanges and the
                            // restart message then happen in POSTEnabledOrRestartComplete, so
                            // pending changes are kept if that second post fails.
                            POSTServerEnabled(viewModel, args.WaitDlg);
                        }
                        else // otherwise inform the user that they should probably restart
                        {
                            // With no change to the enabled flag, the config post alone completes
                            // the change.
                            viewModel.ConfigChangePosted();
                            viewModel.ClearChanges();
                            _syncObject.Dispatcher.BeginInvoke(delegate()
                            {
                                MessageBox.Show(StringLibrary.RestartSystemMessage, StringLibrary.RestartSystemDialogTitle,
                                    MessageBoxButton.OK);
                            });
                        }
                    }
                    else // otherwise inform the user that they should restart, since we do not control web server control for the system controller
                    {
                        // The system server has no enabled state to post, so a successful config
                        // post always ends here.
                        viewModel.ConfigChangePosted();
                        viewModel.ClearChanges();
                        _syncObject.Dispatcher.BeginInvoke(delegate()
                        {
                            MessageBox.Show(StringLibrary.RestartSystemMessage, StringLibrary.RestartSystemDialogTitle,
                                MessageBoxButton.OK);
                        });
                    }
                }
                catch (WebException webException)
                {
                    HandleWebException(webException, args.WaitDlg);
                }
            }
        }

        /// <summary>
        /// Posts "true" or "false" as plain text. It does nothing for the system server or when the
        /// enabled flag has not changed, and then no restart message is shown.
        /// </summary>
        void POSTServerEnabled(SharedWebServerSettings appServer, WaitDialog dlg)
        {
            // If we are hosting a system controller then we are not trying to enable/disable it... 
            if (appServer.ServerId != "System")
            {
                // If they are a different then we want to issue a new IsEnabled request

                if (appServer.IsEnabledChanged == true)
                {
                    WebRequest isEnabledPost = _authClient.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSysAdmin/WebServers/"
                        + appServer.ServerId + "/IsEnabled"));
                    isEnabledPost.Method = "POST";
                    isEnabledPost.ContentType = "text/plain";

                    isEnabledPost.BeginGetRequestStream(delegate(IAsyncResult asyncResult)
                    {
                        Stream requestStream = isEnabledPost.EndGetRequestStream(asyncResult);
                        StreamWriter sw = new StreamWriter(requestStream);
                        sw.Write((appServer.IsEnabled == true) ? "true" : "false");
                        sw.Flush();
                        requestStream.Close();

                        isEnabledPost.BeginGetResponse(POSTEnabledOrRestartComplete,
                            new PostConfigCompleteArgs { PostRequest = isEnabledPost, ViewModel = appServer, WaitDlg = dlg });
                    },
                    isEnabledPost);
                }
            }
        }

        /// <summary>
        /// The final step of a config change: pending changes are cleared only once the server has
        /// accepted the post.
        /// </summary>
        void POSTEnabledOrRestartComplete(IAsyncResult asyncResult)
        {
            PostConfigCompleteArgs args = asyncResult.AsyncState as PostConfigCompleteArgs;
            WebRequest r = args.PostRequest;
            SharedWebServerSettings viewModel = args.ViewModel;

            if (r != null)
            {
                try
                {
                    r.EndGetResponse(asyncResult);

                    viewModel.ConfigChangePosted();
                    viewModel.ClearChanges();
                    _syncObject.Dispatcher.BeginInvoke(delegate()
                    {
                        MessageBox.Show(StringLibrary.RestartSystemMessage, StringLibrary.RestartSystemDialogTitle,
                            MessageBoxButton.OK);
                    });
                }
                catch (WebException webException)
                {
                    HandleWebException(webException, args.WaitDlg);
                }
            }
        }

        /// <summary>
        /// Generic error routine to display information about web exceptions to the user.
        /// </summary>
        /// <param name="we"></param>
        void HandleWebException(WebException we)
        {
            // Used where there is no wait dialog to pass.
            HandleWebException(we, null);
        }

        void HandleWebException(WebException we, ChildWindow waitDlg)
        {
            var httpWebResp = we.Response as HttpWebResponse;
            // InternalServerError is only a default for the formatted message when the exception
            // carries no HTTP response.
            var responseCode = HttpStatusCode.InternalServerError;
            string reasonPhrase = string.Empty;

            if (httpWebResp != null)
            {
                responseCode = httpWebResp.StatusCode;

                if (httpWebResp.Headers != null)
                {
                    // If the Reason-Phrase header is absent, reasonPhrase becomes null and the
                    // plain exception message is shown instead.
                    reasonPhrase = httpWebResp.Headers["Reason-Phrase"];
                }
                else
                {
                    // In Silverlight, we need to read the stream to get the reason phrase
                    var respStream = httpWebResp.GetResponseStream();
                    reasonPhrase = new StreamReader(respStream).ReadToEnd();
                }
            }
            else
            {
                var respStream = we.Response != null ? we.Response.GetResponseStream() : null;
                reasonPhrase = respStream != null ?
                    new StreamReader(respStream).ReadToEnd() : "Unknown error";
            }

            // The response body is read on the calling thread before dispatching. Only the
            // resulting strings are used on the UI thread.
            _syncObject.Dispatcher.BeginInvoke(delegate()
            {
                // An empty reason falls back to the bare exception message, with no status code or
                // title.
                if (!String.IsNullOrEmpty(reasonPhrase))
                {
                    MessageBox.Show(string.Format(CultureInfo.CurrentUICulture, StringLibrary.WebServiceConfigErrorDialogFormatText,
                        responseCode, reasonPhrase), StringLibrary.WebServiceErrorDialogTitle,
                        MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show(we.Message);
                }
            });
        }

        /// <summary>
        /// Fires the SystemPropertyChanged event.
        /// </summary>
        public void FireSystemPropertyChanged()
        {
            OnPropertyChanged("SystemWebServerSettings");
        }

        /// <summary>
        /// Fires the ApplicationPropertyChanged event.
        /// </summary>
        public void FireApplicationPropertyChanged()
        {
            // Raises the notification for the 32-bit property only, not for
            // ApplicationWebServer64Settings.
            OnPropertyChanged("ApplicationWebServerSettings");
        }

        #region PropertyChanged related

        void OnPropertyChanged(string prop)
        {
            // The handler is null when nothing is subscribed, and then nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
