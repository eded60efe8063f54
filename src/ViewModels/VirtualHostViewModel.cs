/*
 * Represents one virtual host of the application web server as a bindable view model tied to its
 * parent settings view model. One constructor creates a fresh host with the next free port and
 * name; the other copies its values from a WebServerConfigVirtualHost model. Both constructors
 * hold Parent.Initializing true while they assign values. Every change to a value calls
 * Parent.SetDirtyDot. The Port and Name setters refuse clashes with listed or removed hosts. When
 * the parent's certificate list changes, the certificate is looked up again from the stored path.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;

using NationalInstruments.Web.WebServerConfig.Models;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    public class VirtualHostViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Base for generated names; when a name clashes, the suffixes _1, _2 and so on are tried
        /// in turn.
        /// </summary>
        private const string newVirtualHostNameBase = "NewVirtualHost";

        public ApplicationWebServerSettingsViewModel Parent { get; set; }

        public VirtualHostViewModel(ApplicationWebServerSettingsViewModel parent)
        {
            this.Parent = parent;

            // Suppress notifications of changes until we're done initialization
            Parent.Initializing = true;
            // Lets Certificate resolve from CertificateFilePath when certificates are added to the
            // parent's list after this host is built.
            parent.CertificateList.CollectionChanged += CertificateListCollectionChanged;

            ListenOnAllInterfaces = true;
            Ip = "0.0.0.0";
            // Find an available port and name, since the server doesn't like duplicates.
            int port = 8081;
            // The search starts one past the first listed host's port, or at 8081 with no hosts.
            // For example, if the first host is on 8085 and 8086 is taken, the new host gets 8087.
            if (Parent.VirtualHosts.Count > 0)
            {
                port = Parent.VirtualHosts[0].Port + 1;
            }
            // The parent's own port and 3580 are skipped too, as the Port setter refuses them.
            while (Parent.DoesVirtualHostExist(port) || Parent.IsVirtualHostRemoved(port) || Parent.Port == port || 3580 == port)
                ++port;
            // Assigning through Port reruns the same checks, which the loop has already passed, so
            // it throws only if the search went beyond 65535.
            Port = port;
            SSLEnabled = false;
            CertificateFilePath = CertificateKeyFilePath = String.Empty;
            string name = newVirtualHostNameBase;
            int i = 0;
            // Tries NewVirtualHost, then NewVirtualHost_1, NewVirtualHost_2 and so on, until a
            // name is neither listed nor removed.
            while (Parent.DoesVirtualHostExist(name) || Parent.IsVirtualHostRemoved(name))
            {
                name = "NewVirtualHost_" + (++i);
            }
            Name = name;

            Parent.Initializing = false;
        }

        public VirtualHostViewModel(WebServerConfigVirtualHost model, 
            ApplicationWebServerSettingsViewModel parent)
        {
            this.Parent = parent;

            // Suppress notifications of changes until we're done initialization
            Parent.Initializing = true;
            parent.CertificateList.CollectionChanged += CertificateListCollectionChanged;

            Ip = model.HostIP != "*" ? model.HostIP : "0.0.0.0";
            ListenOnAllInterfaces = model.HostIP == "*";
            // Port and Name go through their setters, so a model whose port or name matches a host
            // already listed or removed in the parent throws here.
            Port = model.HostPort;
            // model.SSL is read without a null check, so the model must carry an SSL element.
            SSLEnabled = model.SSL.Enabled;
            Name = model.HostName;

            // The path is stored even when no matching certificate exists yet;
            // CertificateListCollectionChanged resolves it when the list changes.
            if (SSLEnabled && model.SSL.Certificate != null)
            {
                CertificateFilePath = model.SSL.Certificate.Path;
                CertificateViewModel certVM = CertificateViewModel.FindCertificate(parent.CertificateList, CertificateFilePath);
                if (null != certVM)
                    Certificate = certVM;
            }
            // This runs after Certificate is set, so a key path in the model replaces the one
            // Certificate copied from the matched certificate.
            if (SSLEnabled && model.SSL.CertificateKey != null)
                CertificateKeyFilePath = model.SSL.CertificateKey.Path;

            // Keeps the source model; hosts built by the new-host constructor leave this null.
            Model = model;
            Parent.Initializing = false;
        }

        /// <summary>
        /// Runs on every kind of list change. When a certificate matching CertificateFilePath is
        /// found, it is assigned while Parent.Initializing is true, and the lookup repeats on each
        /// later change.
        /// </summary>
        void CertificateListCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CertificateViewModel certVM = CertificateViewModel.FindCertificate(
                Parent.CertificateList, CertificateFilePath);

            if (null != certVM)
            {
                Parent.Initializing = true;
                Certificate = certVM;
                Parent.Initializing = false;
            }
        }

        private bool _listenOnAllInterfaces;
        public bool ListenOnAllInterfaces
        {
            get { return _listenOnAllInterfaces; }
            set
            {
                if (value != _listenOnAllInterfaces)
                {
                    _listenOnAllInterfaces = value;
                    OnPropertyChanged("ListenOnAllInterfaces");
                    Parent.SetDirtyDot();
                }
            }
        }

        private string _ip;
        public string Ip
        {
            get { return _ip; }
            set
            {
                if (value != _ip)
                {
                    _ip = value;
                    OnPropertyChanged("Ip");
                    Parent.SetDirtyDot();
                }
            }
        }
        private int _port;
        public int Port
        {
            get { return _port; }
            set
            {
                if (value != _port)
                {
                    // Fail fast if the port is invalid
                    if (value < 1 || value > 65535)
                        throw new ArgumentException(StringLibrary.VirtualHostPortOutOfRangeErrorMessage);

                    // Unlike the range check above, a clash also sets Parent.ValidConfigChanges to
                    // false; in both cases _port keeps its old value.
                    if (Parent.DoesVirtualHostExist(value) || Parent.IsVirtualHostRemoved(value) || Parent.Port == value || 3580 == value)
                    {
                        Parent.ValidConfigChanges = false;
                        throw new ArgumentException(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage);
                    }

                    _port = value;
                    OnPropertyChanged("Port");
                    Parent.SetDirtyDot();
                }
            }
        }
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                if (value != _name)
                {
                    // Make sure the Parent doesn't already contain this VH
                    if (Parent.DoesVirtualHostExist(value) || Parent.IsVirtualHostRemoved(value))
                    {
                        Parent.ValidConfigChanges = false;
                        throw new ArgumentException(StringLibrary.VirtualHostNameAlreadyExistsErrorMessage);
                    }

                    // Check for invalid chars
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(value, @"[^\u0000-\u007F]");
                    // Checked after the duplicate test, so any character above U+007F is refused
                    // even in a name that is otherwise free.
                    if (m.Success)
                    {
                        Parent.ValidConfigChanges = false;
                        throw new ArgumentException(StringLibrary.InvalidCharactersInVirtualHostErrorMessage);
                    }

                    _name = value;
                    OnPropertyChanged("Name");
                    Parent.SetDirtyDot();
                }
            }
        }
        private bool _sslEnabled;
        public bool SSLEnabled
        {
            get { return _sslEnabled; }
            set
            {
                // Setting SSLEnabled to false leaves the certificate values unchanged.
                if (value != _sslEnabled)
                {
                    _sslEnabled = value;
                    OnPropertyChanged("SSLEnabled");
                    Parent.SetDirtyDot();
                }
            }
        }
        private CertificateViewModel _certificate;
        public CertificateViewModel Certificate
        { 
            get { return _certificate; }
            set
            {
                if(value != _certificate)
                {
                    _certificate = value;
                    OnPropertyChanged("Certificate");
                    if (_certificate != null)
                    {
                        // The paths are written to the fields directly, so no CertificateFilePath
                        // or CertificateKeyFilePath change events are raised; a null certificate
                        // clears both to empty.
                        _certificateFilePath = _certificate.CertificatePath;
                        _certificateKeyFilePath = _certificate.KeyPath;
                    }
                    else
                    {
                        _certificateFilePath = _certificateKeyFilePath = String.Empty;
                    }
                    Parent.SetDirtyDot();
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
                    Parent.SetDirtyDot();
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
                    Parent.SetDirtyDot();
                }
            }
        }

        public Boolean MarkedForRemoval { get; set; }

        /// <summary>
        /// Set only by the model constructor; the setter is private, so only this class can change
        /// it.
        /// </summary>
        public WebServerConfigVirtualHost Model { get; private set; }

        private void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
