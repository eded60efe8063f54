// Stands in for the machine's admin web service: the SSL part (/LVWSSslAdmin), server
// certificates and certificate signing requests, made with real RSA keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WebServerConfig.Stubs.Server
{
    public partial class AdminService
    {
        private const string DateFormat = "MMM d H:mm:ss yyyy 'GMT'";

        /// <summary>
        /// Serves /LVWSSslAdmin/server_certs[/{handle}] and /LVWSSslAdmin/open_csrs[/{handle}];
        /// null for any other path.
        /// </summary>
        private Reply RouteSsl(string method, string[] parts, string body)
        {
            if (parts.Length < 2 || parts.Length > 3)
            {
                return null;
            }
            string collection = parts[1].ToLowerInvariant();
            if (collection == "server_certs" && parts.Length == 2)
            {
                RequireMethod(method, "GET", "POST");
                return method == "GET" ? ListCertificates() : CreateCertificate(body);
            }
            if (collection == "server_certs")
            {
                RequireMethod(method, "GET", "DELETE");
                CertificateState certificate = FindByHandle(_certificates, parts[2], c => c.Handle);
                if (method == "DELETE")
                {
                    _certificates.Remove(certificate);
                    return Reply.Empty();
                }
                return CertificateDetail(certificate);
            }
            if (collection == "open_csrs" && parts.Length == 2)
            {
                RequireMethod(method, "GET", "POST");
                return method == "GET" ? ListRequests() : CreateRequest(body);
            }
            if (collection == "open_csrs")
            {
                RequireMethod(method, "GET", "DELETE", "PUT");
                RequestState request = FindByHandle(_requests, parts[2], r => r.Handle);
                if (method == "DELETE")
                {
                    _requests.Remove(request);
                    return Reply.Empty();
                }
                return method == "GET" ? RequestDetail(request) : InstallCertificate(request, body);
            }
            return null;
        }

        #region Certificates

        private Reply ListCertificates()
        {
            StringBuilder text = new StringBuilder();
            text.Append("NumberOfCertificates=").Append(_certificates.Count).Append("\r\n");
            for (int i = 0; i < _certificates.Count; i++)
            {
                CertificateState certificate = _certificates[i];
                text.Append("CertificateInstance = ").Append(i + 1).Append("\r\n");
                text.Append("HandleString=cert-").Append(certificate.Handle).Append("\r\n");
                text.Append("CommonName=").Append(certificate.CommonName).Append("\r\n");
                text.Append("CertificatePath=").Append(certificate.CertificatePath).Append("\r\n");
                text.Append("KeyfilePath=").Append(certificate.KeyPath).Append("\r\n");
            }
            return Reply.Text(text.ToString());
        }

        private Reply CertificateDetail(CertificateState state)
        {
            X509Certificate2 certificate = state.Certificate;
            StringBuilder text = new StringBuilder();
            AppendLine(text, "HandleString", "cert-" + state.Handle.ToString(CultureInfo.InvariantCulture));
            AppendLine(text, "CommonName", ReadName(certificate.SubjectName, "2.5.4.3"));
            AppendLine(text, "Filename", state.CertificatePath);
            AppendLine(text, "KeyfilePath", state.KeyPath);
            AppendSubject(text, certificate.SubjectName, certificate.Extensions);
            AppendLine(text, "KeyUsage", ReadKeyUsage(certificate.Extensions));
            AppendLine(text, "SerialNumber",
                new BigInteger(certificate.SerialNumberBytes.Span, true, true).ToString(CultureInfo.InvariantCulture));
            AppendLine(text, "NotBefore", certificate.NotBefore.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture));
            AppendLine(text, "NotAfter", certificate.NotAfter.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture));
            text.Append(state.Pem).Append("\r\n");
            return Reply.Text(text.ToString());
        }

        /// <summary>
        /// Makes a new RSA key and a self-signed certificate from the form fields.
        /// </summary>
        private Reply CreateCertificate(string body)
        {
            Dictionary<string, string> fields = ParseForm(body);
            int days;
            if (!int.TryParse(Field(fields, "ValidForDays"), NumberStyles.Integer, CultureInfo.InvariantCulture, out days) || days < 1)
            {
                throw new ServiceError(400, "ValidForDays must be a whole number of days, at least 1");
            }

            RSA key = RSA.Create(2048);
            X509Certificate2 certificate;
            try
            {
                CertificateRequest request = NewRequest(fields, key);
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                DateTimeOffset notBefore = DateTimeOffset.UtcNow;
                byte[] serial = new BigInteger(RandomNumberGenerator.GetInt32(1, int.MaxValue)).ToByteArray(true, true);
                using (X509Certificate2 publicOnly = request.Create(request.SubjectName,
                    X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1), notBefore, notBefore.AddDays(days), serial))
                {
                    certificate = publicOnly.CopyWithPrivateKey(key);
                }
            }
            catch (ArgumentException e)
            {
                throw new ServiceError(400, "The certificate could not be made: " + e.Message);
            }
            catch (CryptographicException e)
            {
                throw new ServiceError(400, "The certificate could not be made: " + e.Message);
            }

            CertificateState state = AddCertificate(certificate, key);
            return Reply.Text("HandleNumber=" + state.Handle.ToString(CultureInfo.InvariantCulture) + "\r\n");
        }

        private CertificateState AddCertificate(X509Certificate2 certificate, RSA key)
        {
            int handle = _nextHandle++;
            CertificateState state = new CertificateState
            {
                Handle = handle,
                CommonName = ReadName(certificate.SubjectName, "2.5.4.3"),
                CertificatePath = "/var/ssl/certs/cert-" + handle.ToString(CultureInfo.InvariantCulture) + ".crt",
                KeyPath = "/var/ssl/private/cert-" + handle.ToString(CultureInfo.InvariantCulture) + ".key",
                Pem = PemEncoding.WriteString("CERTIFICATE", certificate.RawData),
                Certificate = certificate,
                Key = key
            };
            _certificates.Add(state);
            return state;
        }

        #endregion

        #region Signing requests

        private Reply ListRequests()
        {
            StringBuilder text = new StringBuilder();
            text.Append("NumberOfRequests=").Append(_requests.Count).Append("\r\n");
            for (int i = 0; i < _requests.Count; i++)
            {
                RequestState request = _requests[i];
                text.Append("RequestInstance = ").Append(i + 1).Append("\r\n");
                text.Append("HandleString=csr-").Append(request.Handle).Append("\r\n");
                text.Append("CommonName=").Append(request.CommonName).Append("\r\n");
                text.Append("RequestPath=").Append(RequestPath(request)).Append("\r\n");
            }
            return Reply.Text(text.ToString());
        }

        private Reply RequestDetail(RequestState state)
        {
            StringBuilder text = new StringBuilder();
            AppendLine(text, "HandleNumber", "csr-" + state.Handle.ToString(CultureInfo.InvariantCulture));
            AppendLine(text, "CommonName", ReadName(state.Request.SubjectName, "2.5.4.3"));
            AppendLine(text, "Filename", RequestPath(state));
            AppendSubject(text, state.Request.SubjectName, state.Request.CertificateExtensions);
            text.Append(state.Pem).Append("\r\n");
            return Reply.Text(text.ToString());
        }

        /// <summary>
        /// Makes a new RSA key and a PKCS#10 request from the form fields.
        /// </summary>
        private Reply CreateRequest(string body)
        {
            Dictionary<string, string> fields = ParseForm(body);
            RSA key = RSA.Create(2048);
            CertificateRequest request;
            string pem;
            try
            {
                request = NewRequest(fields, key);
                pem = request.CreateSigningRequestPem();
            }
            catch (ArgumentException e)
            {
                throw new ServiceError(400, "The signing request could not be made: " + e.Message);
            }
            catch (CryptographicException e)
            {
                throw new ServiceError(400, "The signing request could not be made: " + e.Message);
            }

            int handle = _nextHandle++;
            _requests.Add(new RequestState
            {
                Handle = handle,
                CommonName = ReadName(request.SubjectName, "2.5.4.3"),
                Pem = pem,
                Key = key,
                Request = request
            });
            return Reply.Text("HandleNumber=" + handle.ToString(CultureInfo.InvariantCulture) + "\r\n");
        }

        /// <summary>
        /// PUT open_csrs/{handle}: installs the certificate in CertificateFile (url-encoded PEM) if
        /// it carries the request's public key, with the request's private key, and drops the request.
        /// </summary>
        private Reply InstallCertificate(RequestState request, string body)
        {
            Dictionary<string, string> fields = ParseForm(body);
            if (!fields.ContainsKey("CertificateFile"))
            {
                throw new ServiceError(400, "The body carries no CertificateFile");
            }
            string pem = fields["CertificateFile"];

            X509Certificate2 certificate;
            try
            {
                certificate = X509Certificate2.CreateFromPem(pem);
            }
            catch (CryptographicException e)
            {
                throw new ServiceError(400, "The certificate could not be read: " + e.Message);
            }
            catch (ArgumentException e)
            {
                throw new ServiceError(400, "The certificate could not be read: " + e.Message);
            }

            byte[] certificateKey = certificate.PublicKey.ExportSubjectPublicKeyInfo();
            byte[] requestKey = request.Key.ExportSubjectPublicKeyInfo();
            if (!certificateKey.AsSpan().SequenceEqual(requestKey))
            {
                certificate.Dispose();
                throw new ServiceError(400, "The certificate is not for the key of this signing request");
            }

            X509Certificate2 withKey = certificate.CopyWithPrivateKey(request.Key);
            certificate.Dispose();
            CertificateState state = AddCertificate(withKey, request.Key);
            _requests.Remove(request);
            return Reply.Text("HandleNumber=" + state.Handle.ToString(CultureInfo.InvariantCulture) + "\r\n");
        }

        private static string RequestPath(RequestState request)
        {
            return "/var/ssl/csrs/csr-" + request.Handle.ToString(CultureInfo.InvariantCulture) + ".csr";
        }

        #endregion

        #region Shared helpers

        /// <summary>
        /// A request for the key with the subject (C only if two letters, the others if not empty)
        /// and the SubjectAltName entries as DNS names. CommonName must be there.
        /// </summary>
        private static CertificateRequest NewRequest(Dictionary<string, string> fields, RSA key)
        {
            string commonName = Field(fields, "CommonName");
            if (commonName.Length == 0)
            {
                throw new ServiceError(400, "CommonName is missing");
            }
            string country = Field(fields, "CountryName");

            // The builder encodes the names last added first, so this gives C, ST, L, O, OU, CN.
            X500DistinguishedNameBuilder subject = new X500DistinguishedNameBuilder();
            subject.AddCommonName(commonName);
            AddIfAny(Field(fields, "OrganizationalUnitName"), subject.AddOrganizationalUnitName);
            AddIfAny(Field(fields, "OrganizationName"), subject.AddOrganizationName);
            AddIfAny(Field(fields, "LocalityName"), subject.AddLocalityName);
            AddIfAny(Field(fields, "StateOrProvinceName"), subject.AddStateOrProvinceName);
            if (country.Length == 2 && char.IsAsciiLetter(country[0]) && char.IsAsciiLetter(country[1]))
            {
                subject.AddCountryOrRegion(country);
            }

            CertificateRequest request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            string[] names = Field(fields, "SubjectAltName").Split(',')
                .Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
            if (names.Length > 0)
            {
                SubjectAlternativeNameBuilder alternativeNames = new SubjectAlternativeNameBuilder();
                foreach (string name in names)
                {
                    alternativeNames.AddDnsName(name);
                }
                request.CertificateExtensions.Add(alternativeNames.Build());
            }
            return request;
        }

        private static void AddIfAny(string value, Action<string> add)
        {
            if (value.Length > 0)
            {
                add(value);
            }
        }

        /// <summary>
        /// Appends the CountryName .. SubjectAltName lines read from a subject and its extensions.
        /// </summary>
        private static void AppendSubject(StringBuilder text, X500DistinguishedName subject, IEnumerable<X509Extension> extensions)
        {
            AppendLine(text, "CountryName", ReadName(subject, "2.5.4.6"));
            AppendLine(text, "StateOrProvinceName", ReadName(subject, "2.5.4.8"));
            AppendLine(text, "LocalityName", ReadName(subject, "2.5.4.7"));
            AppendLine(text, "OrganizationName", ReadName(subject, "2.5.4.10"));
            AppendLine(text, "OrganizationalUnitName", ReadName(subject, "2.5.4.11"));
            X509Extension alternativeNames = extensions.FirstOrDefault(e => e.Oid.Value == "2.5.29.17");
            string dnsNames = string.Empty;
            if (alternativeNames != null)
            {
                dnsNames = string.Join(", ",
                    new X509SubjectAlternativeNameExtension(alternativeNames.RawData, alternativeNames.Critical).EnumerateDnsNames());
            }
            AppendLine(text, "SubjectAltName", dnsNames);
        }

        private static void AppendLine(StringBuilder text, string name, string value)
        {
            text.Append(name).Append('=').Append(value).Append("\r\n");
        }

        /// <summary>
        /// The value of the first single-valued RDN of this attribute type, or "".
        /// </summary>
        private static string ReadName(X500DistinguishedName name, string oid)
        {
            foreach (X500RelativeDistinguishedName rdn in name.EnumerateRelativeDistinguishedNames())
            {
                if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
                {
                    return rdn.GetSingleElementValue();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The key usage flags as text, e.g. "Digital Signature, Key Encipherment"; "" without the extension.
        /// </summary>
        private static string ReadKeyUsage(X509ExtensionCollection extensions)
        {
            X509Extension extension = extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid.Value == "2.5.29.15");
            if (extension == null)
            {
                return string.Empty;
            }
            X509KeyUsageFlags flags = new X509KeyUsageExtension(extension, extension.Critical).KeyUsages;
            List<string> names = new List<string>();
            AddFlag(names, flags, X509KeyUsageFlags.DigitalSignature, "Digital Signature");
            AddFlag(names, flags, X509KeyUsageFlags.NonRepudiation, "Non Repudiation");
            AddFlag(names, flags, X509KeyUsageFlags.KeyEncipherment, "Key Encipherment");
            AddFlag(names, flags, X509KeyUsageFlags.DataEncipherment, "Data Encipherment");
            AddFlag(names, flags, X509KeyUsageFlags.KeyAgreement, "Key Agreement");
            AddFlag(names, flags, X509KeyUsageFlags.KeyCertSign, "Certificate Sign");
            AddFlag(names, flags, X509KeyUsageFlags.CrlSign, "CRL Sign");
            AddFlag(names, flags, X509KeyUsageFlags.EncipherOnly, "Encipher Only");
            AddFlag(names, flags, X509KeyUsageFlags.DecipherOnly, "Decipher Only");
            return string.Join(", ", names);
        }

        private static void AddFlag(List<string> names, X509KeyUsageFlags flags, X509KeyUsageFlags flag, string name)
        {
            if ((flags & flag) != 0)
            {
                names.Add(name);
            }
        }

        /// <summary>
        /// Splits the body as the app writes it: pairs joined by '&', name and value at the first
        /// '=', values form-decoded; the trailing CRLF is dropped.
        /// </summary>
        private static Dictionary<string, string> ParseForm(string body)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string pair in body.TrimEnd('\r', '\n').Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                {
                    fields[pair.Substring(0, equals)] = WebUtility.UrlDecode(pair.Substring(equals + 1));
                }
            }
            return fields;
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>
        /// The item whose handle is the number in the segment ("3" or "cert-3"); 404 if none.
        /// </summary>
        private static T FindByHandle<T>(List<T> items, string segment, Func<T, int> handleOf)
        {
            int handle;
            string number = segment.Substring(segment.LastIndexOf('-') + 1);
            if (int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out handle))
            {
                foreach (T item in items)
                {
                    if (handleOf(item) == handle)
                    {
                        return item;
                    }
                }
            }
            throw new ServiceError(404, "No item with handle " + segment);
        }

        #endregion
    }
}
