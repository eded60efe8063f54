/*
 * Drives the certificate tab through the control's buttons and NewCertificateDialog, which Session
 * fills in and answers, then compares the view models in Servers with the certificates and
 * requests the service has recorded. Signed certificates for the install tests are made locally
 * with .NET's CertificateRequest. SignWithTestCa issues one from a throwaway CA, and
 * WriteCertificate saves it as PEM to a temporary file. That file's path goes to
 * OpenFileDialog.FileToChoose, where the install button picks it up. The system SSL test also
 * restarts App within the same session, checking that the chosen certificate is read back from the
 * service.
 */
namespace WebServerConfig.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows;
    using System.Windows.Controls;
    using NationalInstruments.Web.WebServerConfig;
    using Xunit;

    /// <summary>
    /// Certificates, signing requests and the system web server's SSL settings.
    /// </summary>
    public class CertificateTests
    {
        [Fact]
        public void NewSelfSignedCertificateIsListedWithItsDetails()
        {
            using (var s = new Session())
            {
                // Form syntax in a value stays part of that value.
                var cert = s.CreateCertificate("Test Cert", "R&D = 100%");
                // Single also asserts that the service holds exactly one certificate.
                var installed = s.Service.Certificates.Single();
                s.Ui(() =>
                {
                    Assert.Equal("R&D = 100%", cert.OrganizationName);
                    Assert.Equal(installed.CertificatePath, cert.CertificatePath);
                    Assert.Equal(installed.KeyPath, cert.KeyPath);
                    Assert.StartsWith("-----BEGIN CERTIFICATE-----", cert.CertificateText);
                    Assert.EndsWith("-----END CERTIFICATE-----", cert.CertificateText);
                    // The service's PEM is trimmed and both sides have CRLF turned into LF, so
                    // only the certificate content is compared.
                    Assert.Equal(installed.Pem.Trim().Replace("\r\n", "\n"), cert.CertificateText.Replace("\r\n", "\n"));
                    // NotBefore is checked against UTC now, allowing from five minutes before to
                    // one minute after.
                    Assert.InRange(cert.NotBefore, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
                    // A new self-signed certificate spans 120 whole days.
                    Assert.Equal(120, (cert.NotAfter - cert.NotBefore).Days);
                    Assert.Contains(cert, s.Control._ssCertificateListBox.Items.Cast<object>());
                });

                // Cancel posts nothing.
                s.FillNewCertificateDialog(s.Control._newSscButton, "Other Cert", "Test Org", false);
                // After Settle, the service still holds only the one certificate created above.
                s.Settle();
                Assert.Single(s.Service.Certificates);
            }
        }

        [Fact]
        public void SelectedCertificateIsDeleted()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var cert = s.CreateCertificate("Test Cert");
                // Remove stays disabled while nothing is selected, even though a certificate
                // exists.
                Assert.False(s.Ui(() => c._removeSscButton.IsEnabled));
                s.Ui(() =>
                {
                    c._ssCertificateListBox.SelectedItem = cert;
                    Assert.True(c._removeSscButton.IsEnabled);
                    c._removeSscButton.PerformClick();
                });
                // The list is polled because it empties only after the delete has posted to the
                // service.
                s.Until(() => s.Servers.CertificateList.Count == 0, "the certificate to leave the list");
                Assert.Empty(s.Service.Certificates);
                Assert.False(s.Ui(() => c._removeSscButton.IsEnabled));
            }
        }

        [Fact]
        public void NewSigningRequestIsListedWithItsPem()
        {
            using (var s = new Session())
            {
                // The organization carries the same form-syntax characters as the certificate
                // test, here sent through the signing request path.
                var csr = s.CreateCsr("Test Request", "R&D = 100%");
                s.Ui(() =>
                {
                    Assert.Equal("R&D = 100%", csr.OrganizationName);
                    Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", csr.CsrText);
                    Assert.EndsWith("-----END CERTIFICATE REQUEST-----", csr.CsrText);
                    Assert.Contains(csr, s.Control._ssCsrListBox.Items.Cast<object>());
                });
                Assert.Equal("Test Request", s.Service.Requests.Single().CommonName);
            }
        }

        [Fact]
        public void SelectedSigningRequestIsDeleted()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var csr = s.CreateCsr("Test Request");
                // Without a selected request, neither remove nor install is enabled.
                Assert.False(s.Ui(() => c._removeCsrButton.IsEnabled || c._installCertificateButton.IsEnabled));
                s.Ui(() =>
                {
                    c._ssCsrListBox.SelectedItem = csr;
                    Assert.True(c._installCertificateButton.IsEnabled);
                    c._removeCsrButton.PerformClick();
                });
                s.Until(() => s.Servers.OpenCsrList.Count == 0, "the request to leave the list");
                Assert.Empty(s.Service.Requests);
                Assert.False(s.Ui(() => c._removeCsrButton.IsEnabled || c._installCertificateButton.IsEnabled));
            }
        }

        [Fact]
        public void SignedCertificateIsInstalledForItsRequest()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var csr = s.CreateCsr("Signed Request");
                // The request PEM shown in the view model is parsed back, so the test CA signs the
                // very key the service generated for it.
                var request = CertificateRequest.LoadSigningRequestPem(s.Ui(() => csr.CsrText), HashAlgorithmName.SHA256,
                    CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
                // FileToChoose is the path the next open-file dialog returns to the install
                // button.
                OpenFileDialog.FileToChoose = WriteCertificate(SignWithTestCa(request));

                s.Ui(() =>
                {
                    c._ssCsrListBox.SelectedItem = csr;
                    c._installCertificateButton.PerformClick();
                });
                s.Until(() => s.Servers.OpenCsrList.Count == 0, "the request to leave the list");
                // Its serial number does not fit an int; the dates after it are still read.
                s.Until(() => s.Servers.CertificateList.Any(x => x.CommonName == "Signed Request" && x.CertificateText != null),
                    "the installed certificate");
                // 90 days is the validity SignWithTestCa gives. Until is used because the dates
                // can arrive after the certificate text.
                s.Until(() => (s.Servers.CertificateList.Single().NotAfter - s.Servers.CertificateList.Single().NotBefore).Days == 90,
                    "the installed certificate's dates");
                Assert.Empty(s.Service.Requests);
                Assert.Equal("Signed Request", s.Service.Certificates.Single().CommonName);
            }
        }

        [Fact]
        public void CertificateForAnotherKeyIsRefused()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var csr = s.CreateCsr("Kept Request");
                // A fresh key under the same common name yields a certificate whose subject
                // matches the request but whose public key does not.
                using (var otherKey = RSA.Create(2048))
                {
                    var other = new CertificateRequest("CN=Kept Request", otherKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    OpenFileDialog.FileToChoose = WriteCertificate(SignWithTestCa(other));
                }

                s.Ui(() =>
                {
                    c._ssCsrListBox.SelectedItem = csr;
                    c._installCertificateButton.PerformClick();
                });
                s.Until(() => MessageBox.Shown.Any(m => m.Caption == StringLibrary.WebServiceErrorDialogTitle), "the refusal");
                // The refused request stays in the list and on the service, and nothing is
                // installed.
                s.Ui(() => Assert.Contains(csr, s.Servers.OpenCsrList));
                Assert.Single(s.Service.Requests);
                Assert.Empty(s.Service.Certificates);
            }
        }

        [Fact]
        public void SystemSslUsesTheChosenCertificate()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var cert = s.CreateCertificate("System Cert");
                s.Ui(() =>
                {
                    Assert.False(c._systemApplyButton.IsEnabled);
                    c._systemWebServerSSLEnabledCheckbox.IsChecked = true;
                    // The certificate combo box is enabled once the SSL box is checked.
                    Assert.True(c._systemCertComboBox.IsEnabled);
                    c._systemCertComboBox.SelectedItem = cert;
                });
                s.ClickOnceEnabled(c._systemApplyButton, "Apply to be enabled by the SSL box");
                s.Until(() => s.Shown(StringLibrary.RestartSystemMessage), "the restart message");
                var host = s.Service.GetServer("System").VirtualHosts.Single();
                Assert.Equal(3581, host.Port);
                Assert.True(host.SslEnabled);
                // The SSL host points at the installed certificate's own certificate and key
                // paths.
                Assert.Equal(s.Service.Certificates.Single().CertificatePath, host.CertificatePath);
                Assert.Equal(s.Service.Certificates.Single().KeyPath, host.KeyPath);

                // Restart starts a new App with a new control, so c is reassigned before it is
                // used again.
                s.Restart(Session.Administrator);
                c = s.Control;
                // The pattern match also checks that the restored selection is a
                // CertificateViewModel with the same certificate path.
                s.Until(() => c._systemWebServerSSLEnabledCheckbox.IsChecked == true
                    && c._systemCertComboBox.SelectedItem is NationalInstruments.Web.WebServerConfig.ViewModels.CertificateViewModel chosen
                    && chosen.CertificatePath == host.CertificatePath, "the chosen certificate after a restart");

                // Unchecked and applied, the host is sent for removal.
                MessageBox.ClearShown();
                s.Ui(() => c._systemWebServerSSLEnabledCheckbox.IsChecked = false);
                s.ClickOnceEnabled(c._systemApplyButton, "Apply to be enabled by the SSL box");
                s.Until(() => s.Shown(StringLibrary.RestartSystemMessage), "the restart message");
                Assert.Empty(s.Service.GetServer("System").VirtualHosts);
            }
        }

        /// <summary>
        /// Makes a CA certificate, self-signed and valid from a day ago for a year, then issues the
        /// request's certificate from it, valid from a minute ago for 90 days, inside the CA's span
        /// as Create requires. The critical basic constraints extension marks the CA as an
        /// authority, which Create needs from an issuer. The nine-byte array is the serial number.
        /// </summary>
        private static X509Certificate2 SignWithTestCa(CertificateRequest request)
        {
            using (var caKey = RSA.Create(2048))
            {
                var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(90), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
                }
            }
        }

        /// <summary>
        /// A new GUID name in the temp directory keeps each run's file apart; the file is left
        /// behind for the dialog to read.
        /// </summary>
        private static string WriteCertificate(X509Certificate2 certificate)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".crt");
            File.WriteAllText(path, certificate.ExportCertificatePem());
            return path;
        }
    }
}
