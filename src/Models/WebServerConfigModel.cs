namespace NationalInstruments.Web.WebServerConfig.Models
{
    using System.Xml.Serialization;

    /// <summary>
    /// A web server's configuration as the admin web service reads and writes it at
    /// /LVWSSysAdmin/WebServers/{id}/Config.
    /// </summary>
    [XmlRoot("WebServerConfig")]
    public class WebServerConfigModel
    {
        public string ServerName { get; set; }

        public WebServerConfigGlobalDirectives GlobalDirectives { get; set; }

        [XmlElement("VirtualHost")]
        public WebServerConfigVirtualHost[] VirtualHost { get; set; }
    }

    public class WebServerConfigGlobalDirectives
    {
        public WebServerConfigGlobalDirectivesPorts Ports { get; set; }
    }

    public class WebServerConfigGlobalDirectivesPorts
    {
        public int Listen { get; set; }
    }

    public class WebServerConfigVirtualHost
    {
        public string HostName { get; set; }

        public string HostIP { get; set; }

        public int HostPort { get; set; }

        public WebServerConfigVirtualHostSSL SSL { get; set; }

        /// <summary>
        /// Written only when RemoveSpecified is set: the host is to be removed from the server.
        /// </summary>
        public bool Remove { get; set; }

        [XmlIgnore]
        public bool RemoveSpecified { get; set; }
    }

    public class WebServerConfigVirtualHostSSL
    {
        public bool Enabled { get; set; }

        public WebServerConfigVirtualHostSSLCertificate Certificate { get; set; }

        public WebServerConfigVirtualHostSSLCertificateKey CertificateKey { get; set; }
    }

    public class WebServerConfigVirtualHostSSLCertificate
    {
        public string Path { get; set; }
    }

    public class WebServerConfigVirtualHostSSLCertificateKey
    {
        public string Path { get; set; }
    }
}
