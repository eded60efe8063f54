using System;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Windows;
using System.IO;

using NationalInstruments.Web.WebServerConfig.Models;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    /// <summary>
    /// The system server exposes only SSL on or off and a certificate. Its virtual hosts are
    /// reduced to a single SSL host on port 3581 when pushed.
    /// </summary>
    public class SystemWebServerSettingsViewModel : SharedWebServerSettings
    {
        // The default SSL port
        private const int DefaultSslPort = 3581;

        public SystemWebServerSettingsViewModel(DependencyObject dispatcherObj,
            ObservableCollection<CertificateViewModel> certificateList)
            : base(dispatcherObj, certificateList, "System") 
        {
            // When the CertificateList changes after initializing, check for our cert
            CertificateList.CollectionChanged += CertificateListCollectionChanged;
        }

        private void CertificateListCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // We're here because we have a list, and we didn't attempt to find it when we were initializing
            if (!String.IsNullOrEmpty(CertificateFilePath) && Certificate == null && e.Action == NotifyCollectionChangedAction.Add)
            {
                CertificateViewModel certVM = CertificateViewModel.FindCertificate(
                    CertificateList, CertificateFilePath);

                if (null != certVM)
                {
                    Initializing = true;
                    Certificate = certVM;
                    Initializing = false;
                }
            }
        }

        #region Initialization
        // Initialize the ViewModel from the values in the WebServerConfigModel
        public override void Initialize(WebServerConfigModel model)
        {
            base.Initialize(model);

            // Suppress notifications to certain properties until we're done initializing the completely filled out VM
            Initializing = true;

            // The system server is special, and has a loose relationship with Virtual Hosts
            // With the SSL hosts dialog, the user should be intended to not really work with
            // virtual hosts anymore - thus, we need to not expose them to anything above,
            // and sync down to them, and only sync down to them

            IsEnabled = true;

            // With no hosts, or none matching, SSL is off.
            SSLEnabled = false;
            if (model.VirtualHost != null)
            {
                foreach (var virtualHost in model.VirtualHost)
                {
                    // The first SSL-enabled host on 3581 wins. The loop stops there whether or not
                    // its certificate resolves.
                    if (virtualHost.SSL.Enabled && virtualHost.HostPort == DefaultSslPort)
                    {
                        SSLEnabled = true;
                        if (virtualHost.SSL.Certificate == null)
                            break;

                        // The path is kept even when no certificate matches yet, so the collection
                        // handler can resolve it later.
                        CertificateFilePath = virtualHost.SSL.Certificate.Path;
                        CertificateViewModel certVM = CertificateViewModel.FindCertificate(
                            CertificateList, virtualHost.SSL.Certificate.Path);
                        if (null == certVM)
                            break;

                        Certificate = certVM;
                        break;
                    }
                }
            }

            Initializing = false;
        }
        #endregion // Initialization

        #region Properties
        private bool _sslEnabled;
        public bool SSLEnabled
        {
            get { return _sslEnabled; }
            set
            {
                if (value != _sslEnabled)
                {
                    _sslEnabled = value;
                    OnPropertyChanged("SSLEnabled");
                    SetDirtyDot();
                }
            }
        }

        private CertificateViewModel _certificate;
        public CertificateViewModel Certificate
        {
            get { return _certificate; }
            set
            {
                if (value != _certificate)
                {
                    _certificate = value;
                    OnPropertyChanged("Certificate");
                    if (_certificate != null)
                    {
                        // The path fields are written directly, with no notifications for the path
                        // properties.
                        _certificateFilePath = _certificate.CertificatePath;
                        _certificateKeyFilePath = _certificate.KeyPath;
                    }
                    else
                    {
                        _certificateFilePath = _certificateKeyFilePath = String.Empty;
                    }
                    SetDirtyDot();
                }
            }
        }
        private string _certificateFilePath;
        public string CertificateFilePath
        {
            get { return _certificateFilePath; }
            set
            {
                if (value != _certificateFilePath)
                {
                    _certificateFilePath = value;
                    OnPropertyChanged("CertificateFilePath");
                    SetDirtyDot();
                }
            }
        }

        private string _certificateKeyFilePath;
        public string CertificateKeyFilePath
        {
            get { return _certificateKeyFilePath; }
            set
            {
                if (value != _certificateKeyFilePath)
                {
                    _certificateKeyFilePath = value;
                    OnPropertyChanged("CertificateKeyFilePath");
                    SetDirtyDot();
                }
            }
        }
        #endregion // Properties

        // Find the current SSL host in the incoming Model
        private WebServerConfigVirtualHost FindSSLHost(WebServerConfigModel model)
        {
            // Returns the first host on 3581 whatever its SSL flag, or null if there is none.
            if (model.VirtualHost == null || model.VirtualHost.Length == 0)
                return null;

            foreach (WebServerConfigVirtualHost virtualHost in model.VirtualHost)
            {
                if (virtualHost.HostPort == DefaultSslPort)
                {
                    return virtualHost;
                }
            }
            return null;
        }

        // Push the current values of our ViewModel into the Model
        public override void PushChangesIntoModel(WebServerConfigModel model)
        {
            base.PushChangesIntoModel(model);

            // Easy route first, we blow away whatever is there and replace it with a SSL host if they've selected
            // to enable SSL

            model.VirtualHost = new WebServerConfigVirtualHost[1];

            // Any other hosts in the model are dropped. The array always holds exactly this one
            // entry.
            if (SSLEnabled)
            {
                model.VirtualHost[0] = new WebServerConfigVirtualHost()
                {
                    HostPort = DefaultSslPort,
                    HostIP = "*",
                    HostName = "SSL",
                    SSL = new WebServerConfigVirtualHostSSL()
                    {
                        Enabled = SSLEnabled,
                        Certificate = new WebServerConfigVirtualHostSSLCertificate() 
                        { Path = CertificateFilePath },
                        CertificateKey = new WebServerConfigVirtualHostSSLCertificateKey() 
                        { Path = CertificateKeyFilePath }
                    },
                };
            }
            else if (!SSLEnabled)
            {
                // With SSL off, a host on the same port is sent flagged for removal instead of an
                // empty array.
                model.VirtualHost[0] = new WebServerConfigVirtualHost()
                {
                    HostPort = DefaultSslPort,
                    HostIP = "*",
                    HostName = "SSL",
                };
                model.VirtualHost[0].RemoveSpecified = true;
                model.VirtualHost[0].Remove = true;
            }
        }
    }
}
