// Stands in for the machine's admin web service: the HTTP listener, the request routing, the web
// server settings (/LVWSSysAdmin), the web services API key and the encrypt key of the sign-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace WebServerConfig.Stubs.Server
{
    /// <summary>
    /// The admin web service stand-in. State lives in memory; every request is served under one lock.
    /// </summary>
    public partial class AdminService
    {
        private readonly object _lock = new object();
        private readonly List<ServerState> _servers = new List<ServerState>();
        private readonly List<CertificateState> _certificates = new List<CertificateState>();
        private readonly List<RequestState> _requests = new List<RequestState>();
        private int _nextHandle = 1;
        private bool _sslInstalled = true;
        private string _enabledApplicationServer = "Application";
        private readonly string _defaultAccessId = NewKeyId();
        private readonly string _defaultSecretId = NewKeyId();
        private string _accessId;
        private string _secretId;
        private int _windowSeconds = 3600;
        private byte[] _encryptKey;
        private HttpListener _listener;
        private Thread _acceptThread;

        public AdminService()
        {
            _servers.Add(NewServer("System", 3580, false));
            _servers.Add(NewServer("Application", 8080, true));
            _servers.Add(NewServer("Application64", 8001, false));
            _accessId = _defaultAccessId;
            _secretId = _defaultSecretId;
        }

        #region Public state

        /// <summary>
        /// The id of the application server listed with '+'.
        /// </summary>
        public string EnabledApplicationServer
        {
            get { lock (_lock) { return _enabledApplicationServer; } }
        }

        /// <summary>
        /// A copy of the installed certificates, in handle order.
        /// </summary>
        public IList<CertificateState> Certificates
        {
            get { lock (_lock) { return _certificates.ToList().AsReadOnly(); } }
        }

        /// <summary>
        /// A copy of the open signing requests, in handle order.
        /// </summary>
        public IList<RequestState> Requests
        {
            get { lock (_lock) { return _requests.ToList().AsReadOnly(); } }
        }

        public string AccessId
        {
            get { lock (_lock) { return _accessId; } }
        }

        public string SecretId
        {
            get { lock (_lock) { return _secretId; } }
        }

        public int WindowSeconds
        {
            get { lock (_lock) { return _windowSeconds; } }
        }

        /// <summary>
        /// The open encrypt key of the sign-in, or null when none is open.
        /// </summary>
        public byte[] EncryptKey
        {
            get { lock (_lock) { return _encryptKey; } }
        }

        /// <summary>
        /// Returns the server with this id (ignoring case), or null.
        /// </summary>
        public ServerState GetServer(string id)
        {
            lock (_lock)
            {
                return FindServer(id);
            }
        }

        /// <summary>
        /// Forgets the open encrypt key, as a restart of the service would.
        /// </summary>
        public void ForgetEncryptKey()
        {
            lock (_lock)
            {
                _encryptKey = null;
            }
        }

        #endregion

        #region Listener

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            _acceptThread = new Thread(AcceptLoop);
            _acceptThread.IsBackground = true;
            _acceptThread.Start();
        }

        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Close();
                _acceptThread.Join();
                _listener = null;
            }
        }

        private void AcceptLoop()
        {
            HttpListener listener = _listener;
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                string body = ReadBody(context.Request);
                lock (_lock)
                {
                    reply = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body);
                }
            }
            catch (ServiceError e)
            {
                reply = Reply.Error(e.Status, e.Message);
            }
            catch (Exception e)
            {
                reply = Reply.Error(500, e.GetType().Name + ": " + e.Message);
            }

            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                if (reply.Reason != null)
                {
                    response.Headers["Reason-Phrase"] = reply.Reason;
                }
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (HttpListenerException)
            {
                // The client went away.
            }
            catch (ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            if (!request.HasEntityBody)
            {
                return string.Empty;
            }
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Picks the handler for a path (compared ignoring case) and method.
        /// </summary>
        private Reply Route(string method, string path, string body)
        {
            string[] parts = path.Trim('/').Split('/');
            string first = parts[0].ToLowerInvariant();
            string second = parts.Length > 1 ? parts[1].ToLowerInvariant() : string.Empty;

            if (first == "lvwssysadmin" && parts.Length == 2 && second == "sslinstalled")
            {
                RequireMethod(method, "GET");
                return Reply.Text(_sslInstalled ? "true" : "false");
            }
            if (first == "lvwssysadmin" && parts.Length == 2 && second == "webservers")
            {
                RequireMethod(method, "GET");
                return GetWebServers();
            }
            if (first == "lvwssysadmin" && parts.Length == 4 && second == "webservers")
            {
                ServerState server = FindServer(parts[2]);
                string leaf = parts[3].ToLowerInvariant();
                if (server != null && leaf == "config")
                {
                    RequireMethod(method, "GET", "POST");
                    return method == "GET" ? GetConfig(server) : PostConfig(server, body);
                }
                if (server != null && leaf == "isenabled")
                {
                    RequireMethod(method, "GET", "POST");
                    return method == "GET" ? Reply.Text(server.Enabled ? "true" : "false") : PostIsEnabled(server, body);
                }
            }
            if (first == "lvwssysadmin" && parts.Length == 2 && second == "toggleappservers")
            {
                RequireMethod(method, "POST");
                return ToggleAppServers();
            }
            if (first == "lvwssysadmin" && parts.Length == 2 && second == "wsapikey")
            {
                RequireMethod(method, "GET", "POST");
                return method == "GET" ? GetWSAPIKey() : PostWSAPIKey(body);
            }
            if (first == "lvwsssladmin")
            {
                Reply reply = RouteSsl(method, parts, body);
                if (reply != null)
                {
                    return reply;
                }
            }
            if (first == "lvwsstub" && parts.Length == 3 && second == "encryptkey")
            {
                string leaf = parts[2].ToLowerInvariant();
                if (leaf == "open")
                {
                    RequireMethod(method, "POST");
                    _encryptKey = RandomNumberGenerator.GetBytes(32);
                    return Reply.Text(Convert.ToBase64String(_encryptKey));
                }
                if (leaf == "close")
                {
                    RequireMethod(method, "POST");
                    _encryptKey = null;
                    return Reply.Empty();
                }
            }
            throw new ServiceError(404, "No resource at " + path);
        }

        private static void RequireMethod(string method, params string[] allowed)
        {
            if (Array.IndexOf(allowed, method) < 0)
            {
                throw new ServiceError(405, "Method " + method + " is not allowed here");
            }
        }

        #endregion

        #region Web servers (/LVWSSysAdmin)

        private Reply GetWebServers()
        {
            StringBuilder text = new StringBuilder();
            foreach (ServerState server in _servers)
            {
                if (server.Installed)
                {
                    text.Append(server.Id);
                    if (string.Equals(server.Id, _enabledApplicationServer, StringComparison.OrdinalIgnoreCase))
                    {
                        text.Append('+');
                    }
                    text.Append("\r\n");
                }
            }
            return Reply.Text(text.ToString());
        }

        private Reply GetConfig(ServerState server)
        {
            XElement root = new XElement("WebServerConfig",
                new XElement("ServerName", server.Name),
                new XElement("GlobalDirectives",
                    new XElement("Ports",
                        new XElement("Listen", server.Port))));
            foreach (VirtualHostState host in server.VirtualHosts)
            {
                XElement ssl = new XElement("SSL", new XElement("Enabled", host.SslEnabled));
                if (!string.IsNullOrEmpty(host.CertificatePath))
                {
                    ssl.Add(new XElement("Certificate", new XElement("Path", host.CertificatePath)));
                }
                if (!string.IsNullOrEmpty(host.KeyPath))
                {
                    ssl.Add(new XElement("CertificateKey", new XElement("Path", host.KeyPath)));
                }
                root.Add(new XElement("VirtualHost",
                    new XElement("HostName", host.Name),
                    new XElement("HostIP", host.Ip),
                    new XElement("HostPort", host.Port),
                    ssl));
            }

            XDocument document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
            using (MemoryStream stream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    document.Save(writer);
                }
                return new Reply { Status = 200, ContentType = "text/xml; charset=utf-8", Body = stream.ToArray() };
            }
        }

        private Reply PostConfig(ServerState server, string body)
        {
            XElement root;
            List<VirtualHostState> hosts = new List<VirtualHostState>();
            int? listen = null;
            try
            {
                root = XDocument.Parse(body).Root;
                XElement listenElement = Child(Child(Child(root, "GlobalDirectives"), "Ports"), "Listen");
                if (listenElement != null)
                {
                    listen = XmlConvert.ToInt32(listenElement.Value.Trim());
                }
                foreach (XElement element in root.Elements().Where(e => e.Name.LocalName == "VirtualHost"))
                {
                    XElement remove = Child(element, "Remove");
                    if (remove != null && XmlConvert.ToBoolean(remove.Value.Trim()))
                    {
                        continue;
                    }
                    XElement ssl = Child(element, "SSL");
                    XElement enabled = Child(ssl, "Enabled");
                    XElement certificatePath = Child(Child(ssl, "Certificate"), "Path");
                    XElement keyPath = Child(Child(ssl, "CertificateKey"), "Path");
                    XElement name = Child(element, "HostName");
                    XElement ip = Child(element, "HostIP");
                    XElement port = Child(element, "HostPort");
                    hosts.Add(new VirtualHostState
                    {
                        Name = name != null ? name.Value : null,
                        Ip = ip != null ? ip.Value : null,
                        Port = port != null ? XmlConvert.ToInt32(port.Value.Trim()) : 0,
                        SslEnabled = enabled != null && XmlConvert.ToBoolean(enabled.Value.Trim()),
                        CertificatePath = certificatePath != null ? certificatePath.Value : null,
                        KeyPath = keyPath != null ? keyPath.Value : null
                    });
                }
            }
            catch (XmlException e)
            {
                throw new ServiceError(400, "The configuration is not valid XML: " + e.Message);
            }
            catch (FormatException e)
            {
                throw new ServiceError(400, "The configuration holds a bad value: " + e.Message);
            }
            catch (OverflowException e)
            {
                throw new ServiceError(400, "The configuration holds a bad value: " + e.Message);
            }

            if (listen.HasValue)
            {
                server.Port = listen.Value;
            }
            XElement serverName = Child(root, "ServerName");
            if (serverName != null)
            {
                server.Name = serverName.Value;
            }
            server.VirtualHosts = hosts;
            return Reply.Empty();
        }

        private static XElement Child(XElement parent, string localName)
        {
            if (parent == null)
            {
                return null;
            }
            return parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private Reply PostIsEnabled(ServerState server, string body)
        {
            if (body == "true")
            {
                server.Enabled = true;
            }
            else if (body == "false")
            {
                server.Enabled = false;
            }
            else
            {
                throw new ServiceError(400, "IsEnabled must be true or false");
            }
            return Reply.Empty();
        }

        private Reply ToggleAppServers()
        {
            bool sixtyFour = string.Equals(_enabledApplicationServer, "Application64", StringComparison.OrdinalIgnoreCase);
            ServerState from = FindServer(sixtyFour ? "Application64" : "Application");
            ServerState to = FindServer(sixtyFour ? "Application" : "Application64");
            if (!to.Installed)
            {
                throw new ServiceError(400, "The other application server (" + to.Id + ") is not installed");
            }
            from.Enabled = false;
            to.Enabled = true;
            _enabledApplicationServer = to.Id;
            return Reply.Empty();
        }

        private ServerState FindServer(string id)
        {
            return _servers.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        private static ServerState NewServer(string id, int port, bool enabled)
        {
            return new ServerState
            {
                Id = id,
                Installed = true,
                Enabled = enabled,
                Port = port,
                Name = id,
                VirtualHosts = new List<VirtualHostState>()
            };
        }

        #endregion

        #region Web services API key

        private Reply GetWSAPIKey()
        {
            if (_encryptKey == null)
            {
                throw new ServiceError(400, "No encrypt key is open");
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(_encryptKey);
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                byte[] plain = Encoding.UTF8.GetBytes(_accessId + ":" + _secretId + ":"
                    + _windowSeconds.ToString(CultureInfo.InvariantCulture));
                byte[] cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
                byte[] body = new byte[iv.Length + cipher.Length];
                iv.CopyTo(body, 0);
                cipher.CopyTo(body, iv.Length);
                return new Reply { Status = 200, ContentType = "application/octet-stream", Body = body };
            }
        }

        private Reply PostWSAPIKey(string body)
        {
            if (_encryptKey == null)
            {
                throw new ServiceError(400, "No encrypt key is open");
            }
            string text = body.Trim();
            if (!text.StartsWith("_d=", StringComparison.Ordinal))
            {
                throw new ServiceError(400, "The body must be _d= and the encrypted key");
            }
            string[] values;
            int window;
            try
            {
                byte[] data = Convert.FromBase64String(text.Substring(3).Replace('-', '+').Replace('_', '/'));
                if (data.Length < 32)
                {
                    throw new FormatException("too short");
                }
                using (Aes aes = Aes.Create())
                {
                    aes.Key = SHA256.HashData(_encryptKey);
                    byte[] plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7);
                    values = new UTF8Encoding(false, true).GetString(plain).Split(':');
                }
                if (values.Length != 3 || !int.TryParse(values[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out window))
                {
                    throw new FormatException("not accessId:secretId:windowSeconds");
                }
            }
            catch (FormatException e)
            {
                throw new ServiceError(400, "The encrypted key could not be read: " + e.Message);
            }
            catch (ArgumentException e)
            {
                throw new ServiceError(400, "The encrypted key could not be read: " + e.Message);
            }
            catch (CryptographicException e)
            {
                throw new ServiceError(400, "The encrypted key could not be decrypted: " + e.Message);
            }
            // The app's two placeholders ask for the service's default keys, the ones it started with.
            bool defaults = values[0] == "DEFAULT_ACCESS_ID_PLACEHOLDER" && values[1] == "DEFAULT_SECRET_ID_PLACEHOLDER";
            _accessId = defaults ? _defaultAccessId : values[0];
            _secretId = defaults ? _defaultSecretId : values[1];
            _windowSeconds = window;
            return Reply.Empty();
        }

        /// <summary>
        /// A 44-character ID: base64 of the SHA-256 of random bytes.
        /// </summary>
        private static string NewKeyId()
        {
            return Convert.ToBase64String(SHA256.HashData(RandomNumberGenerator.GetBytes(1024)));
        }

        #endregion

        #region Replies

        /// <summary>
        /// An answer: status, content type and body; Reason is set for errors.
        /// </summary>
        private class Reply
        {
            public int Status;
            public string ContentType;
            public byte[] Body;
            public string Reason;

            public static Reply Text(string text)
            {
                return new Reply { Status = 200, ContentType = "text/plain; charset=utf-8", Body = new UTF8Encoding(false).GetBytes(text) };
            }

            public static Reply Empty()
            {
                return new Reply { Status = 200, ContentType = "text/plain", Body = new byte[0] };
            }

            public static Reply Error(int status, string reason)
            {
                Reply reply = Text(reason);
                reply.Status = status;
                reply.Reason = reason.Replace('\r', ' ').Replace('\n', ' ');
                return reply;
            }
        }

        /// <summary>
        /// Thrown by a handler to answer an HTTP error status with this reason.
        /// </summary>
        private class ServiceError : Exception
        {
            public ServiceError(int status, string reason)
                : base(reason)
            {
                Status = status;
            }

            public int Status { get; private set; }
        }

        #endregion
    }
}
