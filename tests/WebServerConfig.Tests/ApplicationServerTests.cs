/*
 * Exercises the application web server page end to end. Each test opens a Session, which starts
 * the admin service on a free loopback port and starts App against it, signed in as Administrator
 * unless told otherwise. The test then drives the control's named fields on the UI thread through
 * Ui. Changes that post to the service are confirmed with Until, which rechecks a condition on the
 * UI thread every 20 ms and throws after 20 seconds, and then by reading the service's servers
 * through GetServer. Buttons are clicked through ClickOnceEnabled, so a test waits for the view
 * model to enable Apply before clicking it.
 */
namespace WebServerConfig.Tests
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using NationalInstruments.Web.WebServerConfig;
    using NationalInstruments.Web.WebServerConfig.ViewModels;
    using NationalInstruments.WIF.Utils;
    using Xunit;

    /// <summary>
    /// The start and the application web server settings: port, enabled state, bitness and virtual hosts.
    /// </summary>
    public class ApplicationServerTests
    {
        /// <summary>
        /// The Session constructor already waited for all three server models and the API keys to
        /// load, so these checks need no polling.
        /// </summary>
        [Fact]
        public void StartShowsTheServicesSettings()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                s.Ui(() =>
                {
                    var servers = s.Servers;
                    Assert.Equal(8080, servers.ApplicationWebServerSettings.Port);
                    // Both grids are bound to the 32-bit settings object itself, the same instance
                    // Servers exposes; the 64-bit test later sees this DataContext switch to the
                    // 64-bit object.
                    Assert.Same(servers.ApplicationWebServerSettings, c._applicationServerGeneralSettingsGrid.DataContext);
                    Assert.Same(servers.ApplicationWebServerSettings, c._applicationServerAdvancedSettingsGrid.DataContext);
                    Assert.True(c._radio32Bit.IsChecked);
                    // IsChecked is a nullable bool, so NotEqual(true) accepts both unchecked and
                    // indeterminate.
                    Assert.NotEqual(true, c._radio64Bit.IsChecked);
                    Assert.Equal(Visibility.Visible, c._appServerSelectStack.Visibility);
                    Assert.Equal(3580, servers.SystemWebServerSettings.Port);
                    Assert.True(servers.SystemWebServerSettings.SSLInstalled);
                    Assert.True(servers.SystemWebServerSettings.SSLServiceEnabled);
                    Assert.True(c._certificateTab.IsEnabled);
                    // The key fields can be compared at once because Restart waited for _accessId
                    // to fill in, which it does when GetWSAPIKey is among the permissions.
                    Assert.Equal(s.Service.AccessId, c._accessId.Text);
                    Assert.Equal(s.Service.SecretId, c._secretId.Text);
                    Assert.Equal("60", c._validTimestampWindow.Text);
                    Assert.True(c._wsAPIKeysTab.IsEnabled);
                });
            }
        }

        /// <summary>
        /// Open is used instead of Restart because Restart would wait for settings that never
        /// arrive from a stopped service and time out after 20 seconds.
        /// </summary>
        [Fact]
        public void StartWithoutTheServiceReportsEachFailedRequest()
        {
            using (var s = new Session())
            {
                s.Service.Stop();
                s.Open(Session.NoPermissions);
                // Only dialogs with the web service error caption count, and Open cleared the
                // record first, so these are the failures from this start alone.
                s.Until(() => MessageBox.Shown.Count(m => m.Caption == StringLibrary.WebServiceErrorDialogTitle) == 3,
                    "the SSL state, the server list and the system config to report their failures");
            }
        }

        /// <summary>
        /// The edits go through the bound controls, not the view model, so the bindings are what
        /// mark the settings changed and enable Apply.
        /// </summary>
        [Fact]
        public void ApplyPostsThePortAndTheEnabledState()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var settings = s.Servers.ApplicationWebServerSettings;
                s.Ui(() =>
                {
                    // Apply starts disabled because nothing differs from the loaded settings yet.
                    Assert.False(c._applicationApplyButton.IsEnabled);
                    c._applicationPortTextBox.Text = "8090";
                    c._applicationEnabledCheckbox.IsChecked = false;
                });
                s.ClickOnceEnabled(c._applicationApplyButton, "Apply to be enabled by the changes");

                // The restart message together with Apply turning off again marks the post as
                // finished, so the service's record is read only after that.
                s.Until(() => s.Shown(StringLibrary.RestartSystemMessage) && !c._applicationApplyButton.IsEnabled, "the restart message");
                Assert.Equal(8090, s.Service.GetServer("Application").Port);
                Assert.False(s.Service.GetServer("Application").Enabled);
                // After the post, the view model no longer reports the enabled state as changed.
                Assert.False(s.Ui(() => settings.IsEnabledChanged));
            }
        }

        /// <summary>
        /// 3580 is refused as in use because the system server holds it. 65536 and 0 lie just
        /// outside the 1 to 65535 TCP port range.
        /// </summary>
        [Fact]
        public void ApplicationPortOfTheSystemServerOrOutOfRangeIsRefused()
        {
            using (var s = new Session())
            {
                var settings = s.Servers.ApplicationWebServerSettings;
                s.Ui(() =>
                {
                    Assert.Equal(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage,
                        Assert.Throws<ArgumentException>(() => settings.Port = 3580).Message);
                    Assert.Equal(StringLibrary.VirtualHostPortOutOfRangeErrorMessage,
                        Assert.Throws<ArgumentException>(() => settings.Port = 65536).Message);
                    Assert.Equal(StringLibrary.VirtualHostPortOutOfRangeErrorMessage,
                        Assert.Throws<ArgumentException>(() => settings.Port = 0).Message);

                    // A valid edit is made first so that Apply is enabled, which lets the refusal
                    // below be seen turning it off.
                    s.Control._applicationPortTextBox.Text = "8090";
                });
                s.Until(() => s.Control._applicationApplyButton.IsEnabled, "Apply to be enabled by the change");
                s.Ui(() =>
                {
                    // Typed into the bound box, a refused port leaves the port as it was and disables Apply.
                    s.Control._applicationPortTextBox.Text = "3580";
                    // The model keeps 8090, the last accepted value, not the 8080 it started with.
                    Assert.Equal(8090, settings.Port);
                    Assert.False(s.Control._applicationApplyButton.IsEnabled);
                });
            }
        }

        /// <summary>
        /// Two hosts are posted and then one is removed, so the second Apply is enabled by the
        /// removal alone.
        /// </summary>
        [Fact]
        public void VirtualHostsAreAddedAndRemoved()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var settings = s.Servers.ApplicationWebServerSettings;
                s.Ui(() =>
                {
                    c._addVirtualHostButton.PerformClick();
                    c._addVirtualHostButton.PerformClick();
                    // The second host gets a _1 suffix because the default name is taken. The
                    // ports count up past the server's 8080: 8081, then 8082.
                    Assert.Equal(new[] { "NewVirtualHost", "NewVirtualHost_1" }, settings.VirtualHosts.Select(h => h.Name));
                    Assert.Equal(new[] { 8081, 8082 }, settings.VirtualHosts.Select(h => h.Port));
                    // A newly added host becomes the list's selection.
                    Assert.Same(settings.VirtualHosts[1], c._vhListBox.SelectedItem);
                });
                s.ClickOnceEnabled(c._applicationApplyButton, "Apply to be enabled by the new hosts");
                s.Until(() => s.Service.GetServer("Application").VirtualHosts.Count == 2, "both hosts on the service");
                // Waiting for ValidConfigChanges to clear makes the removal below start from a
                // fully posted state.
                s.Until(() => !settings.ValidConfigChanges, "the changes to be posted");

                s.Ui(() =>
                {
                    c._vhListBox.SelectedItem = settings.VirtualHosts[0];
                    c._removeVirtualHostButton.PerformClick();
                    // Removing the selected host clears the selection rather than moving it to the
                    // host that is left.
                    Assert.Null(c._vhListBox.SelectedItem);
                });
                s.ClickOnceEnabled(c._applicationApplyButton, "Apply to be enabled by the removal");
                s.Until(() => s.Service.GetServer("Application").VirtualHosts.Count == 1, "the removal on the service");
                // The host that remains is the second one, with its name and port unchanged by the
                // removal.
                var host = s.Service.GetServer("Application").VirtualHosts.Single();
                Assert.Equal("NewVirtualHost_1", host.Name);
                Assert.Equal(8082, host.Port);
            }
        }

        [Fact]
        public void VirtualHostNameOrPortOfAnotherHostIsRefused()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var settings = s.Servers.ApplicationWebServerSettings;
                s.Ui(() =>
                {
                    c._addVirtualHostButton.PerformClick();
                    c._addVirtualHostButton.PerformClick();
                    // The second host's name and port are checked against the first host and
                    // against the server's own port 8080. The letter ö in a name is refused as an
                    // invalid character.
                    var second = settings.VirtualHosts[1];
                    Assert.Equal(StringLibrary.VirtualHostNameAlreadyExistsErrorMessage,
                        Assert.Throws<ArgumentException>(() => second.Name = "NewVirtualHost").Message);
                    Assert.Equal(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage,
                        Assert.Throws<ArgumentException>(() => second.Port = 8081).Message);
                    Assert.Equal(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage,
                        Assert.Throws<ArgumentException>(() => second.Port = 8080).Message);
                    Assert.Equal(StringLibrary.InvalidCharactersInVirtualHostErrorMessage,
                        Assert.Throws<ArgumentException>(() => second.Name = "h\u00f6st").Message);

                    // Through the bound boxes the host keeps its name and port.
                    c._vhNameTextBox.Text = "NewVirtualHost";
                    c._vhPortTextBox.Text = "8081";
                    // The bound boxes swallow the refusal that the setters raise, so the model
                    // keeps NewVirtualHost_1 and 8082.
                    Assert.Equal("NewVirtualHost_1", second.Name);
                    Assert.Equal(8082, second.Port);

                    // A removed host's name and port stay taken until the change is applied.
                    c._vhListBox.SelectedItem = settings.VirtualHosts[0];
                    c._removeVirtualHostButton.PerformClick();
                    Assert.Equal(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage,
                        Assert.Throws<ArgumentException>(() => second.Port = 8081).Message);
                    // The new host is named _2 and takes 8083 because the removed host still holds
                    // NewVirtualHost and 8081, and the second host holds 8082.
                    c._addVirtualHostButton.PerformClick();
                    Assert.Equal("NewVirtualHost_2", settings.VirtualHosts[1].Name);
                    Assert.Equal(8083, settings.VirtualHosts[1].Port);

                    // A new host skips the server's own port.
                    c._applicationPortTextBox.Text = "8084";
                    c._addVirtualHostButton.PerformClick();
                    // With the server on 8084 and the hosts on 8082 and 8083, the next candidate,
                    // 8084, is skipped, so the new host gets 8085.
                    Assert.Equal(8085, settings.VirtualHosts[2].Port);
                });
            }
        }

        [Fact]
        public void SslOnAVirtualHostAsksToEnableSystemSsl()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var system = s.Servers.SystemWebServerSettings;
                s.Ui(() => c._addVirtualHostButton.PerformClick());

                // Cancel unchecks the host's box and posts nothing.
                MessageBox.NextResult = MessageBoxResult.Cancel;
                // NextResult is set before the box is checked, and the prompt is already recorded
                // by the time Ui returns, so Shown is asserted without polling.
                s.Ui(() => c._vhSSLEnabledCheckbox.IsChecked = true);
                Assert.True(s.Shown(StringLibrary.SSLEnabledOnAppServerMessageText));
                // Settle waits half a second and drains the UI queue, giving any post time to
                // reach the service before the test checks that none happened.
                s.Settle();
                s.Ui(() =>
                {
                    Assert.NotEqual(true, c._vhSSLEnabledCheckbox.IsChecked);
                    Assert.False(s.Servers.ApplicationWebServerSettings.VirtualHosts[0].SSLEnabled);
                    Assert.False(system.SSLEnabled);
                });
                Assert.Empty(s.Service.GetServer("System").VirtualHosts);

                // OK checks the system SSL box and posts the system config with its SSL host.
                MessageBox.ClearShown();
                MessageBox.NextResult = MessageBoxResult.OK;
                s.Ui(() => c._vhSSLEnabledCheckbox.IsChecked = true);
                Assert.True(s.Shown(StringLibrary.SSLEnabledOnAppServerMessageText));
                // Answering OK checks the system SSL box on the UI thread before Ui returns; only
                // the post to the service needs polling.
                Assert.True(s.Ui(() => c._systemWebServerSSLEnabledCheckbox.IsChecked == true && system.SSLEnabled));
                s.Until(() => s.Service.GetServer("System").VirtualHosts.Count == 1, "the system SSL host");
                var host = s.Service.GetServer("System").VirtualHosts.Single();
                // This is the same 3581 SSL host that the system SSL certificate test posts.
                Assert.Equal(3581, host.Port);
                Assert.True(host.SslEnabled);
            }
        }

        [Fact]
        public void Checking64BitTogglesTheApplicationServers()
        {
            using (var s = new Session())
            {
                var c = s.Control;
                var servers = s.Servers;
                // The wait dialog is counted inside the same Ui call that checks the radio, before
                // the switch can finish and close it.
                var waitDialogs = s.Ui(() =>
                {
                    c._radio64Bit.IsChecked = true;
                    return ChildWindow.OpenWindows.OfType<WaitDialog>().Count();
                });
                Assert.Equal(1, waitDialogs);

                // Waiting for both the DataContext swap and no open child windows shows the wait
                // dialog stayed open until the switch completed.
                s.Until(() => c._applicationServerGeneralSettingsGrid.DataContext == servers.ApplicationWebServer64Settings
                    && !ChildWindow.OpenWindows.Any(), "the 64-bit settings");
                s.Ui(() =>
                {
                    Assert.Same(servers.ApplicationWebServer64Settings, c._applicationServerAdvancedSettingsGrid.DataContext);
                    // Switching to 64-bit marks the 32-bit settings as disabled.
                    Assert.True(servers.ApplicationWebServerSettings.IsDisabled);
                    Assert.NotEqual(true, c._radio32Bit.IsChecked);
                });
                Assert.Equal("Application64", s.Service.EnabledApplicationServer);
                // The 64-bit enabled state is polled because it arrives after the service has
                // already switched.
                s.Until(() => servers.ApplicationWebServer64Settings.IsEnabled, "the 64-bit server's enabled state");
            }
        }
    }
}
