// Stands in for the machine's admin web service: the state it keeps in memory (web servers,
// their virtual hosts, server certificates and open signing requests).
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WebServerConfig.Stubs.Server
{
    /// <summary>
    /// One web server of the machine: System, Application or Application64.
    /// </summary>
    public class ServerState
    {
        public string Id { get; set; }

        public bool Installed { get; set; }

        /// <summary>
        /// The IsEnabled flag.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// The listen port (GlobalDirectives/Ports/Listen).
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The ServerName of the configuration.
        /// </summary>
        public string Name { get; set; }

        public List<VirtualHostState> VirtualHosts { get; set; }
    }

    /// <summary>
    /// One virtual host of a web server.
    /// </summary>
    public class VirtualHostState
    {
        public string Name { get; set; }

        /// <summary>
        /// The HostIP as posted; "*" means all interfaces.
        /// </summary>
        public string Ip { get; set; }

        public int Port { get; set; }

        public bool SslEnabled { get; set; }

        /// <summary>
        /// Null when the host names no certificate.
        /// </summary>
        public string CertificatePath { get; set; }

        /// <summary>
        /// Null when the host names no key.
        /// </summary>
        public string KeyPath { get; set; }
    }

    /// <summary>
    /// One installed server certificate.
    /// </summary>
    public class CertificateState
    {
        public int Handle { get; set; }

        public string CommonName { get; set; }

        public string CertificatePath { get; set; }

        public string KeyPath { get; set; }

        /// <summary>
        /// The certificate as PEM (64 characters a line, LF line ends, no final line end).
        /// </summary>
        public string Pem { get; set; }

        /// <summary>
        /// The certificate, with its private key attached.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// The certificate's private key.
        /// </summary>
        public RSA Key { get; set; }
    }

    /// <summary>
    /// One open certificate signing request.
    /// </summary>
    public class RequestState
    {
        public int Handle { get; set; }

        public string CommonName { get; set; }

        /// <summary>
        /// The PKCS#10 request as PEM (64 characters a line, LF line ends, no final line end).
        /// </summary>
        public string Pem { get; set; }

        /// <summary>
        /// The request's private key.
        /// </summary>
        public RSA Key { get; set; }

        /// <summary>
        /// The request the PEM was made from (subject and extensions).
        /// </summary>
        public CertificateRequest Request { get; set; }
    }
}
