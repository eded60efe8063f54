/*
 * Hosts the web server configuration screen. It binds the system and application server view
 * models, the certificate lists and the virtual host panel, and it enables controls according to
 * the permissions the authenticator reports. The web services API key section fetches and stores
 * an access ID, a secret ID and a timestamp window over HTTP. That payload is AES-encrypted under
 * a SHA-256 hash of either the login key or a separately opened encrypt key. The asynchronous
 * steps are chained through a Sequence of Operation objects: a step that starts a request aborts
 * the running loop, and its callback resumes the Sequence on the dispatcher. A step may also push
 * follow-up operations, such as an encrypt key refresh and a retry, which run first because the
 * store is a stack.
 */
using NationalInstruments.Web.WebServerConfig.ViewModels;
using NationalInstruments.WIF.Utils;
using ni.auth.client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace NationalInstruments.Web.WebServerConfig
{
	/// <summary>
	/// Web Server Configuration Control
	/// </summary>
	public partial class WebServerConfigControl : UserControl
	{
        /// <summary>
        /// Upper bound for ValidTimestampWindow. SetWSAPIKey sends the value multiplied by 60, and
        /// 35791394 × 60 = 2,147,483,640 still fits in an int, while 35791395 × 60 would exceed
        /// int.MaxValue.
        /// </summary>
        private static int MAX_VALID_TIMESTAMP_WINDOW = 35791394;

        /// <summary>
        /// Shared authenticator instance. It supplies login state, the login key, web requests to
        /// its host, permissions and the encrypt key open and close calls.
        /// </summary>
        private NIAuthenticator _authClient = NIAuthenticator.Instance;
        /// <summary>
        /// Created in InitializeControls and used as the layout's data context; UpdateUIState reads
        /// its system settings, so it must exist before that runs.
        /// </summary>
        private ViewModels.WebServers _servers;

        /// <summary>
        /// Settings object bound to the _validTimestampWindow control. The number it holds is the
        /// server's value divided by 60, and it is multiplied back by 60 when sent.
        /// </summary>
        public class WSAPIKeySettings : INotifyPropertyChanged
        {
            /// <summary>
            /// Raised by the ValidTimestampWindow setter for out-of-range values; its message comes
            /// from the string library.
            /// </summary>
            private class InvalidTimestampWindowValue : Exception
            {
                public override string Message { get { return StringLibrary.InvalidTimestampValue; } }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private int _validTimestampWindowField;
            public int ValidTimestampWindow
            {
                get { return _validTimestampWindowField; }
                set {
                    // Setting the current value again returns here without any check, so an
                    // out-of-range value that is already stored does not throw a second time.
                    if (value != _validTimestampWindowField)
                    {
                        // The field is stored and PropertyChanged is raised before the range
                        // check. An invalid value therefore stays in the field and listeners see
                        // it before the exception. For example, 0 is stored, the handler disables
                        // Apply, and then the exception is thrown.
                        _validTimestampWindowField = value;
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("ValidTimestampWindow"));
                        }

                        // The valid range is 1 to MAX_VALID_TIMESTAMP_WINDOW inclusive;
                        // wsAPIKeySettings_PropertyChanged uses the same bounds.
                        if (value <= 0 || value > WebServerConfigControl.MAX_VALID_TIMESTAMP_WINDOW)
                        {
                            throw new InvalidTimestampWindowValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The single settings instance; the constructor sets it as the window control's
        /// DataContext and subscribes to its changes.
        /// </summary>
        WSAPIKeySettings _wsAPIKeySettings = new WSAPIKeySettings();

        /// <summary>
        /// These four flags are set by AssignPermissions and read by UpdateUIState and the key
        /// button handlers.
        /// </summary>
        bool _canViewCertificateConfig;
        bool _canConfigCertificates;
        bool _canGetAPIKey;
        bool _canSetAPIKey;

        /// <summary>
        /// Key opened through RefreshEncryptKey; API key requests use it only while the
        /// authenticator is not logged in. Null means none is open, and GetWSAPIKey then schedules
        /// a refresh.
        /// </summary>
        byte[] _encryptKey = null;

        /// <summary>
        /// State carried through ToggleAppServers back to ToggleServersComplete, so the callback
        /// can close the wait dialog and knows which bitness was requested.
        /// </summary>
        class ToggleServersCompleteArgs
        {
            public WaitDialog WaitDlg {get; set;}
            public string ServerBitness {get; set;}
        }
        
        /// <summary>
        /// One step of a Sequence. It wraps a delegate that receives the running Sequence, so the
        /// step can push follow-up steps or abort the loop. The instances in fields are shared
        /// between sequences, and the lock keeps one instance from being run by two sequences at
        /// the same time.
        /// </summary>
        private class Operation
        {
            private RunDelegate _delegate;
            private object _lockContext;

            public delegate void RunDelegate(Sequence seq);

            public Operation() 
            {
            }

            public Operation(RunDelegate d)
            {
                _delegate = d;
            }

            public void Run(Sequence seq)
            {
                // An Operation built with the parameterless constructor has no delegate and does
                // nothing when run.
                if (_delegate != null) _delegate(seq);
            }

            public bool Lock(object context)
            {
                // Atomically claims the operation only when no context holds it. Any current
                // holder, even the same context, makes this return false, so an operation cannot
                // run inside its own Run.
                if (Interlocked.CompareExchange(ref _lockContext, context, null) == null)
                {
                    _lockContext = context;
                    return true;
                }
                return false;
            }

            public void Unlock(object context)
            {
                // Releases the operation only if the given context is the current holder;
                // otherwise the holder is left unchanged.
                Interlocked.CompareExchange(ref _lockContext, null, context);
            }
        }

        /// <summary>
        /// Runs its operations in LIFO order: the last one pushed runs first. Steps that need
        /// "refresh, then retry" therefore push the retry before the refresh.
        /// </summary>
        private class Sequence
        {
            /// <summary>
            /// Set to 1 while Run's loop is active. Abort resets it to 0, and the loop stops after
            /// the current operation.
            /// </summary>
            private int _running = 0;

            public Stack<Operation> Operations { get; private set; }

            public class OperationInProgressException : Exception
            { }

            public class OperationLockedException : Exception
            { }

            public Sequence()
            {
                Operations = new Stack<Operation>();
            }

            public Sequence(Stack<Operation> ops)
            {
                // Builds its own stack from ops, so later pushes do not touch the caller's stack.
                Operations = new Stack<Operation>(ops);
            }

            /// <summary>
            /// Pops and runs operations until the stack is empty or an operation aborts. When an
            /// operation starts asynchronous work and aborts, the remaining operations stay on the
            /// stack until its callback calls Run again.
            /// </summary>
            private void RunOperations()
            {
                while (Operations.Count > 0)
                {
                    var op = Operations.Pop();
                    if (op.Lock(this))
                    {
                        try
                        {
                            op.Run(this);
                            op.Unlock(this);
                        }
                        catch (Exception e)
                        {
                            // Releases the lock before rethrowing, so the shared operation can
                            // still run in a later sequence.
                            op.Unlock(this);
                            throw e;
                        }
                    }
                    else
                    {
                        // The popped operation is not pushed back before this is thrown.
                        throw new OperationLockedException();
                    }
                    // Checked after each operation, because Abort is called from inside a running
                    // operation. Anything that operation pushed stays on the stack for the next
                    // Run.
                    if (_running == 0) break;
                }
            }

            public void Run()
            {
                // Locks on the sequence, so two Run calls on the same sequence cannot interleave.
                // _running is reset whether the operations succeed or throw.
                lock (this)
                {
                    _running = 1;
                    try
                    {
                        RunOperations();
                        _running = 0;
                    }
                    catch (Exception e)
                    {
                        _running = 0;
                        throw e;
                    }
                }
            }

            public void Abort()
            {
                // Called by an operation during its own Run to pause the loop. A later Run resumes
                // with whatever is left on the stack.
                Interlocked.Exchange(ref _running, 0);
            }
        }
 
        /// <summary>
        /// Operations wrapping this control's instance methods; the constructor builds them.
        /// </summary>
        Operation _getWSAPIKeyOp;
        /// <summary>
        /// Retry marker. A failed request that finds it on top of the stack has already retried
        /// once, so it gives up. When popped, it runs NoOp. Get and set have separate markers, so a
        /// retry of one does not block the other.
        /// </summary>
        static Operation _getWSAPIKeyNoRetryMarker = new Operation(NoOp);
        Operation _setWSAPIKeyOp;
        static Operation _setWSAPIKeyNoRetryMarker = new Operation(NoOp);
        /// <summary>
        /// Base64 length of a 32-byte SHA-256 digest: ceil(32/3) = 11 groups of 4 characters gives
        /// 44. GenerateAccessId and GenerateSecretId produce exactly this length.
        /// </summary>
        static readonly int SHA256_BASE64_HASH_LEN = 44;
        /// <summary>
        /// Text shown for the default keys. The revert button is enabled only while either field
        /// differs from these.
        /// </summary>
        static readonly string DEFAULT_ACCESS_ID = "DEFAULT_ACCESS_ID_PLACEHOLDER";
        static readonly string DEFAULT_SECRET_ID = "DEFAULT_SECRET_ID_PLACEHOLDER";

        Operation _refreshEncryptKeyOp;

		/// <summary>
		/// Constructor.
		/// </summary>
		public WebServerConfigControl()
		{
			InitializeComponent();

            App.HttpScheme = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Scheme, UriFormat.UriEscaped) + "://";
            App.ServerIP = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped);

            // These must be created before InitializeControls, which may push _getWSAPIKeyOp onto
            // a sequence.
            _getWSAPIKeyOp = new Operation(GetWSAPIKey);
            _setWSAPIKeyOp = new Operation(SetWSAPIKey);
            _refreshEncryptKeyOp = new Operation(RefreshEncryptKey);

            _validTimestampWindow.DataContext = _wsAPIKeySettings;
            _wsAPIKeySettings.PropertyChanged += new PropertyChangedEventHandler(wsAPIKeySettings_PropertyChanged);

            InitializeControls();

            CertificateViewModel.CertificatesRetrieved += new CertificateViewModel.CertificatesRetrievedCallback(CertificateViewModelCertificatesRetrieved);
            CertificateViewModel.SSLStateRetrieved += new CertificateViewModel.SSLStateRetrivedCallback(SSLStateDetermined);

            _authClient.PermissionsChanged += new NIAuthenticator.PermissionsChangedEventHandler(AuthPermissionsChanged);
		}

        /// <summary>
        /// Enables Apply only for values within the setter's range. The setter raises its event
        /// before it throws, so this still runs for rejected values.
        /// </summary>
        private void wsAPIKeySettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("ValidTimestampWindow")) {
                _applyKeysBtn.IsEnabled = 
                    _wsAPIKeySettings.ValidTimestampWindow > 0 && 
                    _wsAPIKeySettings.ValidTimestampWindow <= MAX_VALID_TIMESTAMP_WINDOW;
            }
        }

        void CertificateViewModelCertificatesRetrieved(ObservableCollection<CertificateViewModel> certificateList)
        {
            // A null list is ignored, and the combo boxes keep their previous items.
            if (certificateList == null) return;
            _systemCertComboBox.ItemsSource = certificateList;
            // Both combo boxes share one collection; only the system combo gets the system server
            // settings as DataContext for its selection binding.
            _systemCertComboBox.DataContext = _servers.SystemWebServerSettings;
            _applicationCertComboBox.ItemsSource = certificateList;
        }

        /// <summary>
        /// Binds the virtual host property panel to the selected virtual host.
        /// </summary>
        public void SSLStateDetermined()
        {
            // Makes the virtual host property stack follow whatever _vhListBox currently has
            // selected.
            Binding certPropertyGridBinding = new Binding("SelectedItem") { ElementName = "_vhListBox" };
            _vhPropertyStack.SetBinding(StackPanel.DataContextProperty, certPropertyGridBinding);
        }

        private void AssignPermissions(Permission[] permissions)
        {
            // Names are matched case-insensitively by HasPermission.
            _canViewCertificateConfig = HasPermission("SSLAdminReadCerts", permissions);
            _canConfigCertificates = HasPermission("SSLAdminModifyCerts", permissions);
            _canGetAPIKey = HasPermission("GetWSAPIKey", permissions);
            _canSetAPIKey = HasPermission("SetWSAPIKey", permissions);
        }

        private void AuthPermissionsChanged(object sender, PermissionsChangedEventArgs args)
        {
            // Remembers the old flag, so only a newly granted get permission starts a fetch.
            bool oldCanGetAPIKey = _canGetAPIKey;
            AssignPermissions(args.Permissions);
            // The flags are assigned at once; control changes go through the dispatcher.
            this.Dispatcher.BeginInvoke(delegate
            {
                // When the get permission is newly granted, this starts a fetch instead of calling
                // UpdateUIState. GetWSAPIKey queues UpdateUIState from its own callback.
                if (!oldCanGetAPIKey && _canGetAPIKey) {
                    // It's possible to get here without an encrypt key since the permissions change can happen
                    // at any time after login
                    Sequence updateSeq = new Sequence();
                    updateSeq.Operations.Push(_getWSAPIKeyOp);
                    this.Dispatcher.BeginInvoke(delegate
                    {
                        updateSeq.Run();
                    });
                    return;
                }
                UpdateUIState();
            });
        }

        /// <summary>
        /// Recomputes which controls are enabled from the permission flags, the SSL state, the list
        /// selections and the key text. It runs after permission changes, selection changes, SSL
        /// service changes and each key fetch.
        /// </summary>
        private void UpdateUIState()
        {
            _certificateTab.IsEnabled = _canViewCertificateConfig && _servers.SystemWebServerSettings.SSLServiceEnabled;
            _newSscButton.IsEnabled = _addCsrButton.IsEnabled = _canConfigCertificates;
            _removeSscButton.IsEnabled = _canConfigCertificates && _ssCertificateListBox.SelectedItem != null;
            _removeCsrButton.IsEnabled = _installCertificateButton.IsEnabled = _canConfigCertificates && _ssCsrListBox.SelectedItem != null;

            _wsapiKeySection.IsEnabled = _canGetAPIKey;
            // The key tab needs both IDs to be present, so a failed fetch that clears them also
            // disables the tab.
            _wsAPIKeysTab.IsEnabled = _canGetAPIKey && !String.IsNullOrEmpty(_accessId.Text) && !String.IsNullOrEmpty(_secretId.Text);
            // Switches to the first tab, so a disabled tab is not left selected.
            if (!_wsAPIKeysTab.IsEnabled && _wsTabs.SelectedItem == _wsAPIKeysTab)
            {
                _wsTabs.SelectedIndex = 0;
            }
            _applyKeysBtn.IsEnabled = _canSetAPIKey;
            _revertToDefaultKeysBtn.IsEnabled = _canSetAPIKey &&
                (!_accessId.Text.Equals(DEFAULT_ACCESS_ID) || !_secretId.Text.Equals(DEFAULT_SECRET_ID));
            _regenerateKeysBtn.IsEnabled = _canSetAPIKey;
            _pasteFromClipboardBtn.IsEnabled = _canSetAPIKey;
        }

        private bool HasPermission(string permission, Permission[] permissions)
        {
            var permissionNames = 
                from p in permissions
                select p.Name;
            // Uses invariant culture, ignoring case: "getwsapikey" matches "GetWSAPIKey".
            return permissionNames.Contains(permission, StringComparer.InvariantCultureIgnoreCase);
        }

        private static void NoOp(Sequence seq)
        {
        }

        /// <summary>
        /// Fetches the key pair. It uses the login key when logged in and _encryptKey otherwise.
        /// With no key, it pushes a retry of itself and then a refresh, so the refresh runs first.
        /// It returns without aborting, so the loop goes straight into the refresh.
        /// </summary>
        private void GetWSAPIKey(Sequence seq)
        {
            var key = _encryptKey;
            if (_authClient.LoggedIn) {
                key = _authClient.Key;
            }

            if (key == null)
            {
                seq.Operations.Push(_getWSAPIKeyOp);
                seq.Operations.Push(_refreshEncryptKeyOp);
                return;
            }

            // The request targets the authenticator's host at the API key path.
            var req = _authClient.CreateWebRequest(new UriBuilder(_authClient.Host) { Path = "/lvwssysadmin/wsapikey" }.Uri);

            req.BeginGetResponse((ar) =>
            {
                try
                {
                    var resp = req.EndGetResponse(ar);
                    using (var responseStream = resp.GetResponseStream()) 
                    {
                        // The AES key is the SHA-256 hash of the shared key: 32 bytes, which gives
                        // AES-256.
                        var aes = new AesManaged { Key = (new SHA256Managed()).ComputeHash(key) };
                        // A 128-bit block gives a 16-byte IV, which is read from the start of the
                        // response; the rest of the stream is ciphertext.
                        var iv = new byte[aes.BlockSize / 8];
                        responseStream.Read(iv, 0, aes.BlockSize / 8);
                        aes.IV = iv;
                        using (var csEncrypt = new CryptoStream(responseStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            // The decrypted text has the form "accessId:secretId:window".
                            var key_data_pair = (new StreamReader(csEncrypt)).ReadToEnd().Split(':');
                            // The result is accepted only with exactly three parts and both IDs 44
                            // characters long. Otherwise the fields are left unchanged, but the
                            // sequence still resumes.
                            if (key_data_pair.Length == 3 &&
                                key_data_pair[0].Length == SHA256_BASE64_HASH_LEN &&
                                key_data_pair[1].Length == key_data_pair[0].Length) 
                            {
                                // A parse failure falls into the general catch, which shows the
                                // error dialog and clears the fields.
                                var retrievedValidTimestampWindow = Int32.Parse(key_data_pair[2]);
                                this.Dispatcher.BeginInvoke(delegate
                                {
                                    _accessId.Text = key_data_pair[0];
                                    _secretId.Text = key_data_pair[1];
                                    // Converts from the server's number with integer division: 900
                                    // becomes 15, and 90 becomes 1.
                                    _wsAPIKeySettings.ValidTimestampWindow = retrievedValidTimestampWindow / 60;
                                    _revertToDefaultKeysBtn.IsEnabled = _canSetAPIKey &&
                                        (!_accessId.Text.Equals(DEFAULT_ACCESS_ID) || !_secretId.Text.Equals(DEFAULT_SECRET_ID));
                                });
                            }
                        }
                    }
                    // Resumes the remaining operations, such as a retry marker left below this
                    // operation.
                    this.Dispatcher.BeginInvoke(delegate{ seq.Run(); });
                }
                catch (WebException e)
                {
                    // A BadRequest while not logged in leads to refreshing the encrypt key and
                    // retrying. When logged in, there is no retry.
                    if (e.Response != null && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.BadRequest &&
                        !_authClient.LoggedIn)
                    {
                        // A marker on top means this attempt already is the retry, so a second
                        // failure falls through to clearing the fields.
                        if (seq.Operations.Count == 0 || seq.Operations.Peek() != _getWSAPIKeyNoRetryMarker)
                        {
                            // Pushed in reverse order: the refresh runs, then the fetch, then the
                            // marker as a no-op once the retry succeeds.
                            seq.Operations.Push(_getWSAPIKeyNoRetryMarker);
                            seq.Operations.Push(_getWSAPIKeyOp);
                            seq.Operations.Push(_refreshEncryptKeyOp);
                            this.Dispatcher.BeginInvoke(delegate { seq.Run(); });
                            return;
                        }
                    }
                    this.Dispatcher.BeginInvoke(delegate {
                        // Other web failures clear both IDs, and UpdateUIState then disables the
                        // API key tab.
                        _accessId.Text = _secretId.Text = "";
                    });
                }
                catch (Exception)
                {
                    this.Dispatcher.BeginInvoke(delegate { 
                        MessageBox.Show(StringLibrary.WSAPIKeyGetErrorDialogText,
                            StringLibrary.WSAPIKeyGetErrorDialogTitle, MessageBoxButton.OK);
                        _accessId.Text = _secretId.Text = "";
                    });
                }
                // Runs after every outcome except the retry path, which returns early.
                this.Dispatcher.BeginInvoke(delegate { UpdateUIState(); });
            }, null);
            // Stops the running loop after this operation; the response callback resumes the
            // sequence.
            seq.Abort();
        }

        /// <summary>
        /// Intializes the application web server controls.
        /// </summary>
        private void InitializeControls()
        {
            _servers = new ViewModels.WebServers(this);
            _servers.SSLStateRetrieved += new WebServers.SSLStateRetrievedCallback(SSLStateDetermined);
            // The SSL callback is subscribed before Init, so the virtual host binding is set up
            // when the state arrives.
            _servers.Init();

            _servers.SystemWebServerSettings.PropertyChanged += new PropertyChangedEventHandler(ServerPropertyChanged);

            _wslayoutRoot.DataContext = _servers;

            // The initial permissions come from the authenticator's current state; later changes
            // arrive through AuthPermissionsChanged.
            AssignPermissions(_authClient.Permissions);

            // With get permission, UpdateUIState is left to the fetch's callback; without it, the
            // controls are updated now.
            if (_canGetAPIKey)
            {
                // Attempt to get the WS API key
                // This will attempt to refresh the encrypt key automatically
                Sequence updateSeq = new Sequence();
                updateSeq.Operations.Push(_getWSAPIKeyOp);
                // Deferred through the dispatcher, so the sequence runs after construction has
                // finished.
                this.Dispatcher.BeginInvoke(delegate {
                    updateSeq.Run();
                });
            }
            else
            {
                UpdateUIState();
            }
        }

        /// <summary>
        /// Method to determine if the display needs to be refreshed.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
		private void ServerPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only SSLServiceEnabled affects control state here; other property changes are
			// ignored.
			if (e.PropertyName == "SSLServiceEnabled")
			{
                UpdateUIState();
			}
        }

        /// <summary>
        /// Intercept the apply button click event of the system web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void SystemWebServerApplyButtonClick(object sender, RoutedEventArgs e)
        {
            _servers.ApplySystemServerChanges();
        }

        /// <summary>
        /// Intercept the apply button click event of the application web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void ApplicationWebServerApplyButtonClick(object sender, RoutedEventArgs e)
        {
            // The grid's data context is whichever of the 32- or 64-bit settings
            // ToggleServersComplete last assigned.
            var originalDataContext = _applicationServerGeneralSettingsGrid.DataContext as ApplicationWebServerSettingsViewModel;
            _servers.ApplyApplicationServerChanges(originalDataContext);
        }

        /// <summary>
        /// Intercept the add vhost button click event of the application web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void AddVirtualHostButtonClick(object sender, RoutedEventArgs e)
        {
            var originalDataContext = _applicationServerGeneralSettingsGrid.DataContext as ApplicationWebServerSettingsViewModel;
            if (originalDataContext != null)
            {
                // We want to select the newly added vHost so bind the list box to the new vhost...
                _vhListBox.SelectedItem = originalDataContext.AddVirtualHost();
            }
        }

        /// <summary>
        /// Intercept the remove vhost button click event of the application web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void RemoveVirtualHostButtonClick(object sender, RoutedEventArgs e)
        {
            var originalDataContext = _applicationServerGeneralSettingsGrid.DataContext as ApplicationWebServerSettingsViewModel;
            if (originalDataContext != null)
            {
                // The current selection is cast directly, so a selected item of another type
                // throws here.
                originalDataContext.RemoveVirtualHost((VirtualHostViewModel)_vhListBox.SelectedItem);
            }
        }

        /// <summary>
        /// Intercept the create new certificate event of the system web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void CreateNewCertificateButtonClicked(object sender, RoutedEventArgs e)
        {
            _servers.CreateNewSelfSignedCertificate();
        }

        /// <summary>
        /// Intercept the checked event of the virtual host ssl enabled checkbox.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void VirtualHostSSLEnabledChecked(object sender, RoutedEventArgs e)
        {
            // The certificate combo is enabled only when the application server reports SSL
            // installed.
            _applicationCertComboBox.IsEnabled = _servers.ApplicationWebServerSettings.SSLInstalled;

            //Prompt the user with an OK/Cancel question if they attempt to enable SSL for the vhost and SSL
            //is not already enabled for SystemServer
            if (_systemWebServerSSLEnabledCheckbox.IsChecked == false && _servers.SystemWebServerSettings.Initializing == false)
            {
                if (MessageBox.Show(StringLibrary.SSLEnabledOnAppServerMessageText, StringLibrary.SSLEnabledOnAppServerDialogTitle,
                    MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    // Turns system SSL on and applies the system settings immediately.
                    _systemWebServerSSLEnabledCheckbox.IsChecked = true;
                    _servers.ApplySystemServerChanges();
                }
                else
                {
                    CheckBox cb = sender as CheckBox;
                    // Unchecking raises VirtualHostSSLEnabledUnchecked, which disables the
                    // certificate combo again.
                    cb.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Intercept the unchecked event of the virtual host ssl enabled checkbox.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void VirtualHostSSLEnabledUnchecked(object sender, RoutedEventArgs e)
        {
            _applicationCertComboBox.IsEnabled = false;
        }

        /// <summary>
        /// Intercept the checked event of the system ssl enabled checkbox.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void SystemWebServerSSLEnabledChecked(object sender, RoutedEventArgs e)
        {
            // Mirrors the virtual host handler for the system certificate combo.
            _systemCertComboBox.IsEnabled = _servers.SystemWebServerSettings.SSLInstalled;
        }

        /// <summary>
        /// Intercept the unchecked event of the system ssl enabled checkbox.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void SystemWebServerSSLEnabledUnchecked(object sender, RoutedEventArgs e)
        {
            _systemCertComboBox.IsEnabled = false;
        }

        /// <summary>
        /// Intercept the delete certificate button click of the system web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void DeleteCertificateButtonClick(object sender, RoutedEventArgs e)
        {
            // Passes null when nothing is selected or the selection is not a CertificateViewModel.
            _servers.DeleteCertificate(_ssCertificateListBox.SelectedItem as CertificateViewModel);
        }

		/// <summary>
		/// Interception of the checked event of a radio button to toggle 32/64 bit. Prompts the user
		/// with a dialog box for waiting while the servers toggle bitness.
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">EventArgs</param>
		public void AppServerToggleRadioButtonChecked(Object sender, RoutedEventArgs e)
		{
			// The dialog stays open until ToggleServersComplete closes it.
			var waitDialog = new WaitDialog() { Title = StringLibrary.TogglingServersWaitMessage };
			waitDialog.Show();

			var radioButton = sender as RadioButton;
			// The bitness comes from the radio button's Tag; ToggleServersComplete acts only on
			// "32" or "64".
			var state = new ToggleServersCompleteArgs { WaitDlg = waitDialog, ServerBitness = radioButton.Tag as string };

			_servers.ToggleAppServers(ToggleServersComplete, state.ServerBitness, state);
		}

		/// <summary>
		/// Callback when toggle app server is complete. Shows the appropriate server tab.
		/// </summary>
		/// <param name="responseCode">Response Code</param>
		/// <param name="state">Toggle Servers Complete Argumetns</param>
        public void ToggleServersComplete(HttpStatusCode responseCode, object state)
        {
            var toggleArgs = state as ToggleServersCompleteArgs;
            // All control updates from the callback are marshalled through the dispatcher.
            this.Dispatcher.BeginInvoke(delegate
            {
                // For a response other than OK, the grids keep their current data context.
                if (responseCode == HttpStatusCode.OK)
                {
                    // Both settings grids are pointed at the chosen server's settings, and the
                    // other server's settings are marked disabled.
                    if (toggleArgs.ServerBitness == "32")
                    {
                        _applicationServerAdvancedSettingsGrid.DataContext = _applicationServerGeneralSettingsGrid.DataContext =
                            _servers.ApplicationWebServerSettings;
                        _servers.ApplicationWebServer64Settings.IsDisabled = true;
                    }

                    else if (toggleArgs.ServerBitness == "64")
                    {
                        _applicationServerAdvancedSettingsGrid.DataContext = _applicationServerGeneralSettingsGrid.DataContext =
                            _servers.ApplicationWebServer64Settings;
                        _servers.ApplicationWebServerSettings.IsDisabled = true;
                    }
                }
                // The dialog is closed for every response code.
                toggleArgs.WaitDlg.Close();
            });
        }

        /// <summary>
        /// Intercept the create new csr button click event of the system web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void CreateNewCsrButtonClicked(object sender, RoutedEventArgs e)
        {
            _servers.CreateNewCsr();
        }
        /// <summary>
        /// Intercept the delete csr button click of the system web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void DeleteCsrButtonClick(object sender, RoutedEventArgs e)
        {
            // Passes null when nothing is selected or the selection is not an OpenCsrViewModel.
            _servers.DeleteCsr(_ssCsrListBox.SelectedItem as OpenCsrViewModel);
        }

        /// <summary>
        /// Intercept the install button click of the system web server.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void InstallCertificateButtonClick(object sender, RoutedEventArgs e)
        {
            _servers.InstallCertificate(_ssCsrListBox.SelectedItem as OpenCsrViewModel);
        }

        private void ListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes decide whether the remove and install buttons are enabled.
            UpdateUIState();
        }

        private void WSAPIKeysPasteFromClipboardClick(object sender, RoutedEventArgs e)
        {
            var clipData = Clipboard.GetText();
            // Accepts the format WSAPIKeysCopyToClipboardClick writes, with each ID exactly 44
            // characters. The pattern is anchored only at the start, so trailing text is allowed.
            string pat = @"^WebServicesSecurityKey:AccessID\<([A-Za-z0-9/\+=]{44})\>SecretID\<([A-Za-z0-9/\+=]{44})\>";
            var m = Regex.Match(clipData, pat);
            // Three groups means the whole match plus the two captured IDs.
            if (m.Success && m.Groups.Count == 3)
            {
                var accessId = m.Groups[1].Value;
                var secretId = m.Groups[2].Value;
                try {
                    // The character class allows "=" anywhere. A string whose padding sits in the
                    // middle fails to decode, lands in the catch and shows the error dialog.
                    Convert.FromBase64String(accessId); // try/catch to catch invalid base64 chars
                    Convert.FromBase64String(secretId);
                    _accessId.Text = accessId;
                    _secretId.Text = secretId;
                    _applyKeysBtn.IsEnabled = _canSetAPIKey;
                    _revertToDefaultKeysBtn.IsEnabled = _canSetAPIKey &&
                        (!_accessId.Text.Equals(DEFAULT_ACCESS_ID) || !_secretId.Text.Equals(DEFAULT_SECRET_ID));
                    return;
                }
                catch (FormatException) { }                
            }

            // Reached when the text does not match or either ID is not valid base64.
            MessageBox.Show(StringLibrary.InvalidWSAPIKeyErrorMessage, 
                StringLibrary.InvalidWSAPIKeyErrorDialogTitle, MessageBoxButton.OK);
        }

        private void WSAPIKeysCopyToClipboardClick(object sender, RoutedEventArgs e)
        {
            // Writes the same format that the paste handler parses, so a copied pair can be pasted
            // back.
            Clipboard.SetText("WebServicesSecurityKey:AccessID<" + _accessId.Text + ">SecretID<" + _secretId.Text + ">");
        }

        private string GenerateAccessId()
        {
            // The SHA-256 hash of 20 KB of random bytes is 32 bytes, which encodes to 44 base64
            // characters, matching SHA256_BASE64_HASH_LEN and the paste pattern.
            byte[] entropy = new byte[20 * 1024]; //20KB
            var rand = new RNGCryptoServiceProvider();
            rand.GetBytes(entropy);
            return Convert.ToBase64String((new SHA256Managed()).ComputeHash(entropy));
        }

        private string GenerateSecretId()
        {
            // Hashes 40 KB instead of 20 KB; the output has the same 44-character length.
            byte[] entropy = new byte[40 * 1024]; //40KB
            var rand = new RNGCryptoServiceProvider();
            rand.GetBytes(entropy);
            return Convert.ToBase64String((new SHA256Managed()).ComputeHash(entropy));
        }

        private void RegenerateKeysClick(object sender, RoutedEventArgs e)
        {
            _accessId.Text = GenerateAccessId();
            _secretId.Text = GenerateSecretId();
            _applyKeysBtn.IsEnabled = _canSetAPIKey;
            // Revert is enabled without comparing the new values to the defaults.
            _revertToDefaultKeysBtn.IsEnabled = _canSetAPIKey;
        }

        /// <summary>
        /// Works in two phases. If a key is open, it closes it, clears it, pushes itself again and
        /// resumes, so the next pass opens a new key. After a successful open, the sequence
        /// resumes. A null key or an authentication failure shows a message and leaves the sequence
        /// stopped, with its remaining operations still on the stack.
        /// </summary>
        private void RefreshEncryptKey(Sequence seq)
        {
            if (_encryptKey != null)
            {
                _authClient.BeginCloseEncryptKey((ar) => {
                    try
                    {
                        _authClient.EndCloseEncryptKey(ar);
                    }
                    catch (NIAuthenticator.NIAuthOperationFailedException)
                    {
                        // Ignore this error since we will overwrite the encrypt key when the open
                        // returns successfully or fails to acquire a new key. We don't want to
                        // fail any operation even if we can't close the old key cleanly
                    }
                    // Cleared whatever the close result is, so the next pass always opens a new
                    // key.
                    _encryptKey = null;
                    // Pushed back on top, so it runs again before whatever lies below it, such as
                    // the retried fetch.
                    seq.Operations.Push(_refreshEncryptKeyOp);
                    this.Dispatcher.BeginInvoke(delegate { seq.Run(); });
                }, null);
                seq.Abort();
                return;
            }
            _authClient.BeginOpenEncryptKey((ar) =>
            {
                try
                {
                    _encryptKey = _authClient.EndOpenEncryptKey(ar);
                    if (_encryptKey == null)
                    {
                        this.Dispatcher.BeginInvoke(delegate
                        {
                            MessageBox.Show(StringLibrary.WSAPIKeyGetErrorDialogText, StringLibrary.WSAPIKeyGetErrorDialogTitle, MessageBoxButton.OK);
                        });
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(delegate { seq.Run(); });
                    }
                }
                catch (NIAuthenticator.NIAuthOperationFailedException e)
                {
                    this.Dispatcher.BeginInvoke(delegate
                    {
                        MessageBox.Show(string.Format(StringLibrary.WSAPIKeyGetErrorDialogFormatText, e.Code, ""),
                            StringLibrary.WSAPIKeyGetErrorDialogTitle, MessageBoxButton.OK);
                    });
                }
            }, null);
            // Stops the loop while the open or close is pending; the callback resumes it.
            seq.Abort();
        }

        /// <summary>
        /// Sends the current key text as a POST body of "_d=" followed by the base64 of the IV and
        /// ciphertext. In that base64, "+" and "/" are replaced by "-" and "_", and "=" padding is
        /// kept.
        /// </summary>
        private void SetWSAPIKey(Sequence seq)
        {
            var key = _encryptKey;
            if (_authClient.LoggedIn) {
                key = _authClient.Key;
            }
            var req = _authClient.CreateWebRequest(new UriBuilder(_authClient.Host) { Path = "lvwssysadmin/wsapikey" }.Uri);

            req.ContentType = "application/x-www-form-urlencoded"; 
            req.Method = "POST";

            req.BeginGetRequestStream((ar) =>
            {
                // The body is written on the dispatcher because it reads the ID text boxes and the
                // bound window setting.
                this.Dispatcher.BeginInvoke(delegate
                {
                    try
                    {
                        using (Stream stream = req.EndGetRequestStream(ar))
                        {
                            using (StreamWriter sw = new StreamWriter(stream))
                            {
                                sw.Write("_d=");
                                var aes = new AesManaged();
                                var iv = new byte[aes.BlockSize / 8];
                                (new RNGCryptoServiceProvider()).GetBytes(iv);
                                aes.IV = iv;
                                // Uses the same key derivation as GetWSAPIKey, so the same shared
                                // key decrypts the payload.
                                aes.Key = (new SHA256Managed()).ComputeHash(key);
                                using (var msEncrypt = new MemoryStream())
                                {
                                    // The IV is written unencrypted before the ciphertext,
                                    // matching the layout GetWSAPIKey reads.
                                    msEncrypt.Write(aes.IV, 0, aes.IV.Length);
                                    using(var csEncrypt = new CryptoStream(msEncrypt, aes.CreateEncryptor(), CryptoStreamMode.Write))
                                    {
                                        using (var sw2 = new StreamWriter(csEncrypt))
                                        {
                                            // Multiplies back to the server's number: 15 becomes
                                            // 900. MAX_VALID_TIMESTAMP_WINDOW keeps the product
                                            // within int.
                                            sw2.Write(_accessId.Text + ":" + _secretId.Text + ":" + (_wsAPIKeySettings.ValidTimestampWindow * 60).ToString());
                                        }
                                    }
                                    // Read after the CryptoStream has been disposed, so the final
                                    // padded block has been flushed into the memory stream.
                                    sw.Write(Convert.ToBase64String(msEncrypt.ToArray()).Replace('+', '-').Replace('/', '_'));
                                }
                            }
                        }
                        req.BeginGetResponse((ar2) =>
                        {
                            try
                            {
                                req.EndGetResponse(ar2);
                                this.Dispatcher.BeginInvoke(delegate
                                {
                                    // After success, Apply stays disabled until the keys change
                                    // again, and the sequence resumes.
                                    _applyKeysBtn.IsEnabled = false;
                                    seq.Run();
                                });
                            }
                            catch (WebException e)
                            {
                                // Same single retry as GetWSAPIKey: a BadRequest while not logged
                                // in refreshes the encrypt key and resends, unless this marker
                                // shows a retry already happened.
                                if (e.Response != null && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.BadRequest && 
                                    !_authClient.LoggedIn)
                                {
                                    if (seq.Operations.Count == 0 || seq.Operations.Peek() != _setWSAPIKeyNoRetryMarker)
                                    {
                                        seq.Operations.Push(_setWSAPIKeyNoRetryMarker);
                                        seq.Operations.Push(_setWSAPIKeyOp);
                                        seq.Operations.Push(_refreshEncryptKeyOp);
                                        this.Dispatcher.BeginInvoke(delegate { seq.Run(); });
                                        return;
                                    }
                                }
                                this.Dispatcher.BeginInvoke(delegate
                                {
                                    MessageBox.Show(string.Format(StringLibrary.WSAPIKeySetErrorDialogText,
                                        (e.Response as HttpWebResponse)?.StatusCode, (e.Response as HttpWebResponse)?.StatusCode),
                                        StringLibrary.WSAPIKeySetErrorDialogTitle, MessageBoxButton.OK);
                                });
                            }
                        }, null);
                    }
                    catch (WebException e)
                    {
                        // Catches failures that occur while obtaining or writing the request
                        // stream.
                        this.Dispatcher.BeginInvoke(delegate {
                            MessageBox.Show(string.Format(StringLibrary.WSAPIKeySetErrorDialogText,
                                (e.Response as HttpWebResponse)?.StatusCode, (e.Response as HttpWebResponse)?.StatusCode),
                                StringLibrary.WSAPIKeySetErrorDialogTitle, MessageBoxButton.OK);
                        });
                    }
                    catch (Exception)
                    {
                        this.Dispatcher.BeginInvoke(delegate { 
                            MessageBox.Show(StringLibrary.WSAPIKeySetErrorDialogText, 
                                StringLibrary.WSAPIKeySetErrorDialogTitle, MessageBoxButton.OK);
                        });
                    }
                });
            }, null);
            // Stops the loop while the request is pending; the response callback resumes the
            // sequence.
            seq.Abort();
        }

        private void ApplyKeysClick(object sender, RoutedEventArgs e)
        {
            var updateSeq = new Sequence();
            updateSeq.Operations.Push(_setWSAPIKeyOp);
            // Runs synchronously on the click. SetWSAPIKey aborts after starting its request, so
            // this returns at once.
            updateSeq.Run(); 
        }

        private void RevertToDefaultsClick(object sender, RoutedEventArgs e)
        {
            // Only the fields change here; Apply must be clicked to send the defaults to the
            // server.
            _accessId.Text = DEFAULT_ACCESS_ID;
            _secretId.Text = DEFAULT_SECRET_ID;
            _applyKeysBtn.IsEnabled = _canSetAPIKey;
            // Disabled because the fields now equal the defaults.
            _revertToDefaultKeysBtn.IsEnabled = false;
        }
	}
}
