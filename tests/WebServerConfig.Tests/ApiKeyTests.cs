namespace WebServerConfig.Tests
{
    using System;
    using System.Linq;
    using System.Windows;
    using NationalInstruments.Web.WebServerConfig;
    using ni.auth.client;
    using Xunit;

    /// <summary>
    /// Fetching, applying, generating, pasting and reverting the web services API keys.
    /// </summary>
    public class ApiKeyTests
    {
        /// <summary>
        /// Base64 of 32 bytes is 44 characters, since ceil(32 / 3) = 11 groups of 4. That is the
        /// key length asserted in NewKeysAreAppliedAndReadBack. Neither value is taken from the
        /// service, so pasting them must read as a change.
        /// </summary>
        private static readonly string OtherAccessId = Convert.ToBase64String(new byte[32]);
        private static readonly string OtherSecretId = Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray());

        /// <summary>
        /// Round trip: regenerate and apply, restart and read back, then revert to the defaults,
        /// apply, and read back again.
        /// </summary>
        [Fact]
        public void NewKeysAreAppliedAndReadBack()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                string startAccessId = s.Service.AccessId, startSecretId = s.Service.SecretId;
                string accessId = null, secretId = null;
                s.Ui(() =>
                {
                    c._regenerateKeysBtn.PerformClick();
                    accessId = c._accessId.Text;
                    secretId = c._secretId.Text;
                    c._validTimestampWindow.Text = "120";
                    c._applyKeysBtn.PerformClick();
                });
                Assert.Equal(44, accessId.Length);
                Assert.Equal(44, secretId.Length);
                Assert.NotEqual(accessId, secretId);
                s.Until(() => s.Service.AccessId == accessId && !c._applyKeysBtn.IsEnabled, "the keys on the service");
                Assert.Equal(secretId, s.Service.SecretId);
                // The timestamp window box holds minutes and the service holds seconds: "120"
                // becomes 120 × 60 = 7200.
                Assert.Equal(7200, s.Service.WindowSeconds);

                // The control is rebuilt, so the values it shows after the restart can only come
                // from the service.
                s.Restart(Session.Administrator);
                c = s.Control;
                s.Ui(() =>
                {
                    Assert.Equal(accessId, c._accessId.Text);
                    Assert.Equal(secretId, c._secretId.Text);
                    Assert.Equal("120", c._validTimestampWindow.Text);
                });

                s.Ui(() =>
                {
                    c._revertToDefaultKeysBtn.PerformClick();
                    Assert.Equal("DEFAULT_ACCESS_ID_PLACEHOLDER", c._accessId.Text);
                    Assert.Equal("DEFAULT_SECRET_ID_PLACEHOLDER", c._secretId.Text);
                    Assert.False(c._revertToDefaultKeysBtn.IsEnabled);
                    c._applyKeysBtn.PerformClick();
                });
                // After the placeholder texts are applied, the service must hold exactly the keys
                // it started with, and the next restart must show those keys rather than the
                // placeholders.
                s.Until(() => s.Service.AccessId == startAccessId && !c._applyKeysBtn.IsEnabled, "the default keys on the service");
                Assert.Equal(startSecretId, s.Service.SecretId);

                s.Restart(Session.Administrator);
                c = s.Control;
                s.Ui(() =>
                {
                    Assert.Equal(startAccessId, c._accessId.Text);
                    Assert.Equal(startSecretId, c._secretId.Text);
                    Assert.True(c._wsAPIKeysTab.IsEnabled);
                });
            }
        }

        /// <summary>
        /// 35791394 is the largest minute count whose seconds still fit in an Int32: 35791394 × 60
        /// = 2147483640. One more gives 2147483700, which is past 2147483647. Zero is refused as
        /// well.
        /// </summary>
        [Fact]
        public void TimestampWindowOutOfRangeDisablesApply()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                s.Ui(() =>
                {
                    c._validTimestampWindow.Text = "0";
                    Assert.False(c._applyKeysBtn.IsEnabled);
                    c._validTimestampWindow.Text = "35791394";
                    Assert.True(c._applyKeysBtn.IsEnabled);
                    c._validTimestampWindow.Text = "35791395";
                    Assert.False(c._applyKeysBtn.IsEnabled);
                });
            }
        }

        [Fact]
        public void KeysAreCopiedToAndPastedFromTheClipboard()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                // The copied text has the form WebServicesSecurityKey:AccessID<…>SecretID<…>.
                // Paste reads the same form.
                s.Ui(() => c._copyToClipboardBtn.PerformClick());
                Assert.Equal("WebServicesSecurityKey:AccessID<" + s.Service.AccessId + ">SecretID<" + s.Service.SecretId + ">",
                    Clipboard.GetText());

                // Applying first leaves Apply disabled, so Apply being enabled after the paste
                // shows that the paste marked the keys as changed.
                s.Ui(() => c._applyKeysBtn.PerformClick());
                s.Until(() => !c._applyKeysBtn.IsEnabled, "Apply to be disabled after applying");
                Clipboard.SetText("WebServicesSecurityKey:AccessID<" + OtherAccessId + ">SecretID<" + OtherSecretId + ">");
                s.Ui(() =>
                {
                    c._pasteFromClipboardBtn.PerformClick();
                    Assert.Equal(OtherAccessId, c._accessId.Text);
                    Assert.Equal(OtherSecretId, c._secretId.Text);
                    Assert.True(c._applyKeysBtn.IsEnabled);
                });
                Assert.False(s.Shown(StringLibrary.InvalidWSAPIKeyErrorMessage));
            }
        }

        [Fact]
        public void TextThatIsNotAKeyIsRefusedOnPaste()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                // This string is 44 characters, the length of a real key, but its '=' sits
                // mid-string, so it is not valid base64. The first text checked is missing the
                // WebServicesSecurityKey: prefix.
                var notBase64 = new string('A', 10) + "=" + new string('A', 33);
                foreach (var text in new[] { "AccessID<x>SecretID<y>", "WebServicesSecurityKey:AccessID<" + notBase64 + ">SecretID<" + OtherSecretId + ">" })
                {
                    // Cleared on each pass, so the assertion below sees only the message from this
                    // paste. The boxes must still hold the service's keys afterwards.
                    MessageBox.ClearShown();
                    Clipboard.SetText(text);
                    s.Ui(() => c._pasteFromClipboardBtn.PerformClick());
                    Assert.True(s.Shown(StringLibrary.InvalidWSAPIKeyErrorMessage), text);
                    s.Ui(() =>
                    {
                        Assert.Equal(s.Service.AccessId, c._accessId.Text);
                        Assert.Equal(s.Service.SecretId, c._secretId.Text);
                    });
                }
            }
        }

        /// <summary>
        /// With no permissions, nothing is fetched, and the service holds no encrypt key. Granting
        /// only GetWSAPIKey fetches and shows the keys, while the certificate tab and every editing
        /// button stay disabled.
        /// </summary>
        [Fact]
        public void PermissionsGateTheKeys()
        {
            using (var s = new Session(Session.NoPermissions))
            {
                var c = s.Control;
                s.Settle();
                s.Ui(() =>
                {
                    Assert.False(c._wsAPIKeysTab.IsEnabled);
                    Assert.False(c._wsapiKeySection.IsEnabled);
                    Assert.False(c._certificateTab.IsEnabled);
                    Assert.Equal("", c._accessId.Text);
                });
                Assert.Null(s.Service.EncryptKey);

                NIAuthenticator.Instance.Permissions = new[] { new Permission("GetWSAPIKey") };
                s.Until(() => c._accessId.Text == s.Service.AccessId && c._wsAPIKeysTab.IsEnabled, "the keys to be fetched");
                s.Until(() => !c._applyKeysBtn.IsEnabled, "Apply to follow the permissions");
                s.Ui(() =>
                {
                    Assert.Equal(s.Service.SecretId, c._secretId.Text);
                    Assert.True(c._wsapiKeySection.IsEnabled);
                    Assert.False(c._certificateTab.IsEnabled);
                    Assert.False(c._regenerateKeysBtn.IsEnabled);
                    Assert.False(c._revertToDefaultKeysBtn.IsEnabled);
                    Assert.False(c._pasteFromClipboardBtn.IsEnabled);
                });
            }
        }

        /// <summary>
        /// Once the service is stopped, a save must report its failure under the set-error caption.
        /// A permission change then triggers a fetch that fails, and the boxes must clear and the
        /// tab disable.
        /// </summary>
        [Fact]
        public void KeyRequestsWithoutTheServiceAreReported()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                s.Service.Stop();
                s.Ui(() => c._applyKeysBtn.PerformClick());
                s.Until(() => MessageBox.Shown.Any(m => m.Caption == StringLibrary.WSAPIKeySetErrorDialogTitle), "the save's failure");

                NIAuthenticator.Instance.Permissions = new[] { new Permission("SSLAdminReadCerts") };
                NIAuthenticator.Instance.Permissions = Session.Administrator.Select(p => new Permission(p)).ToArray();
                s.Until(() => c._accessId.Text == "" && !c._wsAPIKeysTab.IsEnabled, "the failed fetch to clear the keys");
            }
        }

        /// <summary>
        /// Each half makes the service forget its encrypt key before a request. Neither the apply
        /// nor the fetch may end in a get-error or set-error box, and the service must hold a key
        /// again.
        /// </summary>
        [Fact]
        public void StaleEncryptKeyIsReplacedAndTheRequestRetried()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                string accessId = null;

                // An apply with a key the service has forgotten.
                s.Service.ForgetEncryptKey();
                s.Ui(() =>
                {
                    c._regenerateKeysBtn.PerformClick();
                    accessId = c._accessId.Text;
                    c._applyKeysBtn.PerformClick();
                });
                s.Until(() => s.Service.AccessId == accessId, "the applied keys on the service");
                Assert.NotNull(s.Service.EncryptKey);

                // A fetch with a key the service has forgotten.
                s.Service.ForgetEncryptKey();
                // Regenerating only changes the boxes. The fetch that follows the permission
                // change must overwrite them with the service's keys, which are those applied
                // above.
                s.Ui(() => c._regenerateKeysBtn.PerformClick());
                NIAuthenticator.Instance.Permissions = new[] { new Permission("SSLAdminReadCerts") };
                NIAuthenticator.Instance.Permissions = Session.Administrator.Select(p => new Permission(p)).ToArray();
                s.Until(() => c._accessId.Text == accessId && c._secretId.Text == s.Service.SecretId, "the service's keys in the boxes");
                Assert.DoesNotContain(MessageBox.Shown, m => m.Caption == StringLibrary.WSAPIKeyGetErrorDialogTitle);
                Assert.DoesNotContain(MessageBox.Shown, m => m.Caption == StringLibrary.WSAPIKeySetErrorDialogTitle);
            }
        }
    }
}
