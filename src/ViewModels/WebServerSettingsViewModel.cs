/*
 * View models behind a web server settings screen: they hold a server name, port, enabled flag and
 * SSL flags that the screen edits, and raise PropertyChanged for each change. The shared base
 * copies the name and port in from a WebServerConfigModel in Initialize and writes them back in
 * PushChangesIntoModel. Edits made outside initialization queue ValidConfigChanges = true on the
 * dispatcher; ConfigChangePosted queues the reset. The application subclass adds a list of virtual
 * hosts and remembers removed ones, so they can be written out as removal entries. It also refuses
 * ports that collide with current or removed hosts.
 */
namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Windows;

    using NationalInstruments.Web.WebServerConfig.Models;

    /// <summary>
    /// Base settings view model; the Initializing flag stops SetDirtyDot from marking the view
    /// model dirty while values are being loaded rather than edited.
    /// </summary>
    public class SharedWebServerSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Only its Dispatcher is used, to queue changes to the dirty flags onto that object's
        /// thread.
        /// </summary>
        DependencyObject _dispatcherObj;

        bool _validConfigChanges;

        string _serverName;
        /// <summary>
        /// Protected so the derived Port setter can validate and assign the field itself instead of
        /// going through the base setter.
        /// </summary>
        protected int _port;

        bool _isEnabled;

        bool _sslInstalled;
        bool _sslServiceEnabled;
        
        /// <summary>
        /// None of these assignments call SetDirtyDot, and IsEnabledChanged starts cleared.
        /// </summary>
        public SharedWebServerSettings(DependencyObject dispatcherObj, ObservableCollection<CertificateViewModel> certificateList, string serverId)
        {
            _dispatcherObj = dispatcherObj;
            Initializing = true;
            ServerId = serverId;
            CertificateList = certificateList;
            Initializing = false;
            IsEnabledChanged = false;
        }

        /// <summary>
        /// Initializing is held true so that the Port setter's SetDirtyDot does nothing during
        /// loading. Port here binds to this class's setter, so the derived class's port validation
        /// is not applied to loaded values. A model with null GlobalDirectives or Ports throws a
        /// NullReferenceException.
        /// </summary>
        public virtual void Initialize(WebServerConfigModel model)
        {
            Initializing = true;
            ServerName = model.ServerName;
            Port = model.GlobalDirectives.Ports.Listen;
            OriginalModel = model;
            Initializing = false;
        }

        public ObservableCollection<CertificateViewModel> CertificateList{get; private set;}

        /// <summary>
        /// Gets the server id.
        /// </summary>
        public string ServerId{get;set;}
        
        /// <summary>
        /// Gets if this view model is initializing.
        /// </summary>
        public bool Initializing{get;set;}

        /// <summary>
        /// Gets or sets the original model.
        /// </summary>
        public WebServerConfigModel OriginalModel{get;private set;}

        /// <summary>
        /// Gets or sets if the config is dirty or not.
        /// </summary>
        public bool ValidConfigChanges
        {
            get
            {
                return this._validConfigChanges;
            }
            set
            {
                // Notifies only on a real change, so several queued SetDirtyDot calls raise a
                // single notification.
                if(value != this._validConfigChanges)
                {
                    this._validConfigChanges = value;
                    OnPropertyChanged("ValidConfigChanges");
                }
            }
        }

        public string ServerName
        {
            get
            {
                return this._serverName;
            }
            // Only Initialize sets this, and it does not mark the settings dirty.
            private set
            {
                if(value != this._serverName)
                {
                    this._serverName = value;
                    OnPropertyChanged("ServerName");
                }
            }
        }

        public int Port
        {
            get
            {
                return this._port;
            }
            set
            {
                // Assigning the current value is ignored entirely: no notification and no dirty
                // mark.
                if(value != this._port)
                {
                    this._port = value;
                    OnPropertyChanged("Port");
                    SetDirtyDot();
                }
            }
        }

        /// <summary>
        /// Becomes true only when IsEnabled changes outside initialization; only ConfigChangePosted
        /// clears it.
        /// </summary>
        public bool IsEnabledChanged { get; private set; } 

        public bool IsEnabled
        {
            get
            {
                return this._isEnabled;
            }
            set
            {
                if(value != this._isEnabled)
                {
                    this._isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                    // A change made while Initializing still notifies, but it is not recorded as a
                    // user change.
                    if(!Initializing)
                    {
                        this.IsEnabledChanged = true;
                    }
                    SetDirtyDot();
                }
            }
        }

        public bool SSLInstalled
        {
            get
            {
                return this._sslInstalled;
            }
            set
            {
                // The SSL flags notify listeners but never mark the settings dirty.
                if(value != this._sslInstalled)
                {
                    this._sslInstalled = value;
                    OnPropertyChanged("SSLInstalled");
                }
            }
        }
        
        public bool SSLServiceEnabled
        {
            get
            {
                return this._sslServiceEnabled;
            }
            set
            {
                if(value != this._sslServiceEnabled)
                {
                    this._sslServiceEnabled = value;
                    OnPropertyChanged("SSLServiceEnabled");
                }
            }
        }

        /// <summary>
        /// GlobalDirectives is replaced by a new object that carries only the listen port, so other
        /// values held in the model's previous GlobalDirectives are not written back.
        /// </summary>
        public virtual void PushChangesIntoModel(WebServerConfigModel model)
        {
            model.GlobalDirectives = new WebServerConfigGlobalDirectives(){Ports= new WebServerConfigGlobalDirectivesPorts()
                                                                                     {
                                                                                         Listen = this.Port
                                                                                     }};
            
            model.ServerName = ServerName;
        }

        /// <summary>
        /// Clears all changes made and should no longer signal for config changes.
        /// </summary>
        public virtual void ClearChanges()
        {
            
        }

        /// <summary>
        /// The check of Initializing happens now, but the flag is set later, when the dispatcher
        /// runs the queued delegate.
        /// </summary>
        public void SetDirtyDot()
        {
            if(!Initializing)
            {
                _dispatcherObj.Dispatcher.BeginInvoke(() =>
                    {
                        ValidConfigChanges = true;
                    });
            }
        }

        /// <summary>
        /// Both flags are reset through the dispatcher. BeginInvoke calls at the same priority run
        /// in order, so a SetDirtyDot queued earlier is cleared by this call.
        /// </summary>
        public void ConfigChangePosted()
        {
            _dispatcherObj.Dispatcher.BeginInvoke(()=> {ValidConfigChanges = false; this.IsEnabledChanged = false;});
        }

        protected virtual void OnPropertyChanged(string prop)
        {
            if(this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class ApplicationWebServerSettingsViewModel : SharedWebServerSettings
    {
        /// <summary>
        /// Hosts removed since the last ClearChanges. PushChangesIntoModel emits them as removal
        /// entries, and their names and ports count as taken until they are cleared.
        /// </summary>
        Collection<VirtualHostViewModel> _removedVirtualHosts = new Collection<VirtualHostViewModel>();

        /// <summary>
        /// Starts true; nothing in this class changes it except the setter.
        /// </summary>
        bool _isDisabled = true;

        ObservableCollection<VirtualHostViewModel> _virtualHosts = new ObservableCollection<VirtualHostViewModel>();

        public ApplicationWebServerSettingsViewModel(DependencyObject dispatcherObj, ObservableCollection<CertificateViewModel> certificateList, string serverId) : base(dispatcherObj,certificateList,serverId)
        {
        }

        public override void Initialize( WebServerConfigModel model)
        {
            base.Initialize(model);
            
            // base.Initialize has already set Initializing back to false, so it is raised again
            // while the hosts are added.
            Initializing = true;
            
            if(model.VirtualHost != null)
            {
                // Hosts are appended to the existing collection; it is not cleared first.
                foreach(WebServerConfigVirtualHost host in model.VirtualHost)
                {
                    this.VirtualHosts.Add(new VirtualHostViewModel(host, this));
                }
            }

            Initializing = false;
        }

        public VirtualHostViewModel AddVirtualHost()
        {
            VirtualHostViewModel host = new VirtualHostViewModel(this);
            this.VirtualHosts.Add(host);
            SetDirtyDot();
            return host;
        }

        public void RemoveVirtualHost(VirtualHostViewModel host)
        {
            // The host is flagged and recorded before it leaves VirtualHosts, so it still takes
            // part in the name and port conflict checks.
            host.MarkedForRemoval = true;
            _removedVirtualHosts.Add(host);
            this.VirtualHosts.Remove(host);
            SetDirtyDot();
        }

        /// <summary>
        /// Gets if a virtual host with the given name already exists in the list of virtual hosts.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool DoesVirtualHostExist(string name)
        {
            foreach(VirtualHostViewModel host in this.VirtualHosts)
            {
                // String == compares ordinally and is case-sensitive, so "Site" and "site" count
                // as different names.
                if(host.Name == name)
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsVirtualHostRemoved(string name)
        {
            foreach(VirtualHostViewModel removed in _removedVirtualHosts)
            {
                if(removed.Name == name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets if a virutal host already has the given port.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool DoesVirtualHostExist(int port)
        {
            foreach(VirtualHostViewModel host in this.VirtualHosts)
            {
                // Only hosts still in VirtualHosts are checked here; removed hosts are checked by
                // IsVirtualHostRemoved.
                if(host.Port == port)
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsVirtualHostRemoved(int port)
        {
            foreach(VirtualHostViewModel removed in _removedVirtualHosts)
            {
                if(removed.Port == port)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets if the view model is disabled or not.
        /// </summary>
        public bool IsDisabled
        {
            get
            {
                return this._isDisabled;
            }
            set
            {
                if(value != this._isDisabled)
                {
                    this._isDisabled = value;
                    OnPropertyChanged("IsDisabled");
                }
            }
        }

        /// <summary>
        /// Gets or sets the virtual hosts.
        /// </summary>
        public ObservableCollection<VirtualHostViewModel> VirtualHosts
        {
            get
            {
                return this._virtualHosts;
            }
            set
            {
                if(value != this._virtualHosts)
                {
                    this._virtualHosts = value;
                    OnPropertyChanged("VirtualHosts");
                }
            }
        }

        /// <summary>
        /// Hides the base Port rather than overriding it. Only callers using a reference typed as
        /// this class get the validation; base methods such as Initialize and PushChangesIntoModel
        /// use the base property.
        /// </summary>
        public new int Port
        {
            get
            {
                return base.Port;
            }
            set
            {
                if(value != this._port)
                {
                    // Values outside 1 to 65535 are rejected before any conflict check; for
                    // example, 0 or 70000 throws and the port keeps its value.
                    if( value < 1 || value > 65535)
                    {
                        throw new ArgumentException(StringLibrary.VirtualHostPortOutOfRangeErrorMessage);
                    }

                    // A port that is used by a current host, used by a removed host, or equal to
                    // 3580 is refused. Example: with a host on 8080 and a removed host on 9090,
                    // setting 9090 clears ValidConfigChanges at once and throws, while 8081 is
                    // accepted.
                    if(DoesVirtualHostExist(value) || IsVirtualHostRemoved(value) || 3580 == value)
                    {
                        ValidConfigChanges = false;
                        throw new ArgumentException(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage);
                    }

                    // The field is assigned directly because the base setter would repeat the
                    // equality check and the dirty mark.
                    this._port = value;
                    OnPropertyChanged("Port");
                    SetDirtyDot();
                }
            }
        }

        public override void PushChangesIntoModel(WebServerConfigModel model)
        {
            base.PushChangesIntoModel(model);

            // The array holds current hosts first and then removed ones. For example, two current
            // hosts and one removed host give three entries: indices 0 and 1 for the current hosts
            // and index 2 for the removal.
            model.VirtualHost = new WebServerConfigVirtualHost[this.VirtualHosts.Count+_removedVirtualHosts.Count];
            
            int count = 0;
            foreach(VirtualHostViewModel host in this.VirtualHosts)
            {
                model.VirtualHost[count] = new WebServerConfigVirtualHost
                                               {
                                                   HostIP = host.ListenOnAllInterfaces ? "*" : host.Ip,
                                                   HostPort = host.Port,
                                                   HostName = host.Name,
                                                   RemoveSpecified = false,
                                                   SSL = new WebServerConfigVirtualHostSSL
                                                             {
                                                                 Enabled = host.SSLEnabled,
                                                                 Certificate = new WebServerConfigVirtualHostSSLCertificate{Path = host.CertificateFilePath},
                                                                 CertificateKey = new WebServerConfigVirtualHostSSLCertificateKey{Path = host.CertificateKeyFilePath}
                                                             }
                                               };
                count++;
            }

            // Removal entries carry only IP, port and name with Remove set, and they get no SSL
            // block.
            foreach(VirtualHostViewModel removed in _removedVirtualHosts)
            {
                model.VirtualHost[count] = new WebServerConfigVirtualHost
                                               {
                                                   HostIP = removed.ListenOnAllInterfaces ? "*" : removed.Ip,
                                                   HostPort = removed.Port,
                                                   HostName = removed.Name,
                                                   RemoveSpecified = true,
                                                   Remove = true
                                               };
                count++;
            }
        }

        /// <summary>
        /// The base method does nothing. Clearing the removed list means the next push emits no
        /// removal entries, and the names and ports of removed hosts become usable again.
        /// ValidConfigChanges is left unchanged.
        /// </summary>
        public override void ClearChanges()
        {
            base.ClearChanges();
            _removedVirtualHosts.Clear();
        }
    }
}
