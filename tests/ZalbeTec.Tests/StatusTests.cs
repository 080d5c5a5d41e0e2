/*
 * Checks component detection, the UDP transport rules, the UDP fix payload, the certificate trust
 * switch and the connector repair batch. Tests stage install entries and policy values in the
 * registry, plus fake processes, then read results from the detector or from the form's labels and
 * buttons. Each test starts and ends by removing everything the tests stage, so leftovers from an
 * earlier run cannot change a result. The registry is Mono's emulation, and fake processes are
 * copies of /bin/sleep under component process names.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace ZalbeTec.Tests;

// Stages install footprints in the (Mono-emulated) registry and running processes.
public sealed class StatusTests : IDisposable
{
    /// <summary>
    /// An entry staged under Uninstall, in the machine or user hive, is read by the detector as an
    /// installed component with its name and version.
    /// </summary>
    private const string Uninstall      = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string HostPolicy     = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
    /// <summary>
    /// The client policy key sits under the host policy key, so deleting the host key also clears
    /// the client policy.
    /// </summary>
    private const string ClientPolicy   = HostPolicy + @"\Client";
    private const string ClientSettings = @"Software\Microsoft\Terminal Server Client";
    private readonly List<Process> _processes = [];

    /// <summary>
    /// xUnit creates a new instance per test, so cleaning here also wipes whatever a crashed
    /// earlier run left behind.
    /// </summary>
    public StatusTests() => Dispose();

    public void Dispose()
    {
        // Staged processes are killed first. Then the test uninstall entries in both hives and the
        // policy and client-settings keys are deleted; the false argument means a missing key
        // raises no error.
        foreach (var p in _processes) { p.Kill(); p.Dispose(); }
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            hive.DeleteSubKeyTree(Uninstall + @"\ZalbeTecTest", false);
            hive.DeleteSubKeyTree(Uninstall + @"\ZalbeTecTestConnector", false);
        }
        Registry.LocalMachine.DeleteSubKeyTree(HostPolicy, false);
        Registry.CurrentUser.DeleteSubKeyTree(ClientSettings, false);
    }

    private static void Install(RegistryKey hive, string entry, string name, string version)
    {
        using var key = hive.CreateSubKey(Uninstall + @"\" + entry);
        key.SetValue("DisplayName", name);
        key.SetValue("DisplayVersion", version);
    }

    /// <summary>
    /// Copying sleep under a component's process name makes that name show up as a running process.
    /// It sleeps 60 s, and Dispose kills it.
    /// </summary>
    private void StartProcess(string name)
    {
        string exe = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", exe, true);
        _processes.Add(Process.Start(exe, "60")!);
    }

    private static void SetDword(RegistryKey hive, string path, string name, int value)
    {
        using var key = hive.CreateSubKey(path);
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    [Fact]
    public void Component_rows_show_running_stopped_and_not_installed_with_download_links()
    {
        // The agent is installed machine-wide and running, the connector is installed per-user
        // with no process, and the third component is not staged at all.
        Install(Registry.LocalMachine, "ZalbeTecTest", "FenleLio Sentry", "5.2.1");
        StartProcess("FenleLioSentry");
        Install(Registry.CurrentUser,  "ZalbeTecTestConnector", "FenleLio Connector", "3.1.0");
        Ui.WithForm(form =>
        {
            Assert.Equal("Running", Ui.Get<Label>(form, "_lblSentryStatus").Text);
            // A component that is not installed gets a download link on its name; an installed one
            // has no link.
            Assert.Equal("Not installed", Ui.Get<Label>(form, "_lblSecureConnectStatus").Text);
            Assert.Equal("Installed (not running)  (Per-user, v3.1.0)", Ui.Get<Label>(form, "_lblConnectorStatus").Text);
            Assert.Equal("https://downloads.example/secure-connect/", Ui.Get<LinkLabel>(form, "_lnkSecureConnectName").Links[0].LinkData);
            Assert.Empty(Ui.Get<LinkLabel>(form, "_lnkSentryName").Links);
            Assert.True(Ui.Get<Button>(form, "_btnBroker").Enabled);
            Assert.True(Ui.Get<Button>(form, "_btnConnector").Enabled);

            // Without its uninstall entry, the agent counts as not installed even though its
            // process still runs.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + @"\ZalbeTecTest");
            // The same connector now also has a machine-wide entry, so both scopes are listed.
            Install(Registry.LocalMachine, "ZalbeTecTestConnector", "FenleLio Connector", "3.1.0");
            Ui.Get<Button>(form, "_btnRefresh").PerformClick();
            Assert.Equal("Not installed", Ui.Get<Label>(form, "_lblSentryStatus").Text);
            Assert.Contains("(Per-user + Per-machine, v3.1.0)", Ui.Get<Label>(form, "_lblConnectorStatus").Text);
            // The broker button is enabled only while the agent is installed.
            Assert.False(Ui.Get<Button>(form, "_btnBroker").Enabled);
        });
    }

    [Fact]
    public void Services_installed_but_not_running_show_service_stopped()
    {
        Install(Registry.LocalMachine, "ZalbeTecTest", "FenleLio Secure Connect", "2.0");
        // A service-type component that is installed with nothing running reports ServiceStopped
        // rather than installed-not-running.
        var status = ComponentDetector.DetectSecureConnect();
        Assert.Equal(InstallState.ServiceStopped, status.State);
        Assert.True(status.IsService);
        Assert.Equal("2.0", status.Version);
    }

    [Fact]
    public void Udp_rules_name_each_blocker_and_are_ready_only_when_nothing_blocks()
    {
        // The constructor's third argument is the service flag. The host component runs as a
        // service; the client is per-user and not a service.
        var host   = new ComponentStatus(InstallState.Running, "1", true);
        var none   = new ComponentStatus(InstallState.NotInstalled);
        var client = new ComponentStatus(InstallState.Running, "1", false, ConnectorScope.PerUser);

        // With nothing installed, UDP is not ready.
        Assert.False(ComponentDetector.DetectUdpTransportFast(none, none, none).IsFullyReady);

        var clientOnly = ComponentDetector.DetectUdpTransportFast(none, none, client);
        Assert.True(clientOnly.IsFullyReady);
        Assert.Equal("Enabled", clientOnly.StatusLabel);

        // A machine client policy of 1 blocks UDP and is flagged for a fix; the user value of 0 is
        // not a blocker.
        SetDword(Registry.LocalMachine, ClientPolicy, "fClientDisableUDP", 1);
        SetDword(Registry.CurrentUser, ClientSettings, "fClientDisableUDP", 0);
        var blocked = ComponentDetector.DetectUdpTransportFast(none, none, client);
        Assert.True(blocked.FixClientHKLM);
        Assert.False(blocked.FixClientHKCU);
        Assert.False(blocked.IsFullyReady);
        Assert.Equal("Blocked: client policy", blocked.StatusLabel);

        // A host app: the policy key and the firewall rule count, the client keys don't.
        SetDword(Registry.LocalMachine, HostPolicy, "SelectTransport", 1);
        var hostFast = ComponentDetector.DetectUdpTransportFast(host, none, none);
        Assert.True(hostFast.FixHostTransport);
        Assert.False(hostFast.FixClientHKLM);
        Registry.LocalMachine.DeleteSubKeyTree(HostPolicy);
        // The fast check does not look at the firewall, so the host component is still not
        // reported ready even with no policy set.
        Assert.False(ComponentDetector.DetectUdpTransportFast(host, none, none).IsFullyReady);
        // The firewall variant takes whether the rule is present and enabled. False flags the
        // firewall fix and explains it in the tooltip.
        var noRule = ComponentDetector.DetectUdpTransportWithFirewall(host, none, none, false);
        Assert.True(noRule.FixHostFirewall);
        Assert.Contains(noRule.TooltipLines, l => l.Contains("missing or disabled"));
        Assert.True(ComponentDetector.DetectUdpTransportWithFirewall(host, none, none, true).IsFullyReady);
    }

    [Fact]
    public void Enable_udp_payload_applies_only_the_flagged_fixes_and_appends_to_the_log()
    {
        string logDir = Path.Combine(Path.GetTempPath(), "zalbetec-udp-" + Guid.NewGuid().ToString("N"));
        // Only the second flag is set. The log shows it maps to the HKCU client value, and no
        // machine policy or firewall change is made.
        string payload = (string)Ui.Call(typeof(MainForm), "BuildEnableUdpPayload", false, true, false, false, logDir)!;
        // EncodedCommand expects base64 of UTF-16LE text, which Encoding.Unicode produces.
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " +
            Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(payload))) { UseShellExecute = false };
        using (var p = Process.Start(psi)!) p.WaitForExit();

        string log = File.ReadAllText(Path.Combine(logDir, "udp-policy-changes.log"));
        Assert.Contains("HKCU fClientDisableUDP", log);
        Assert.DoesNotContain("HKLM", log);
        Assert.DoesNotContain("Firewall", log);
    }

    [Fact]
    public void Certificate_trust_toggles_both_ways_and_keeps_other_thumbprints()
    {
        // An unrelated thumbprint is staged first so the test can check that both switches leave
        // it in place.
        using (var key = Registry.LocalMachine.CreateSubKey(HostPolicy))
            key.SetValue("TrustedCertThumbprints", "AAAA1111");
        // The entry point is invoked with the switches as a command-line run would be, and it
        // returns 0 on success.
        var main = typeof(MainForm).Assembly.EntryPoint!;

        Assert.Equal(0, main.Invoke(null, [new[] { "--apply-thumbprint" }]));
        Assert.True(Program.IsCertTrusted());
        // The form's button shows a check mark while the certificate is trusted.
        Ui.WithForm(form => Assert.Equal("Certificate Trust Fix ✓", Ui.Get<Button>(form, "_btnTrustCert").Text));

        Assert.Equal(0, main.Invoke(null, [new[] { "--remove-thumbprint" }]));
        Assert.False(Program.IsCertTrusted());
        using (var key = Registry.LocalMachine.OpenSubKey(HostPolicy))
            Assert.Equal("AAAA1111", key!.GetValue("TrustedCertThumbprints"));
        Ui.WithForm(form => Assert.Equal("Certificate Trust Fix", Ui.Get<Button>(form, "_btnTrustCert").Text));
    }

    [Fact]
    public void Connector_repair_batch_only_removes_fenlelio_connector_files()
    {
        using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("Repair-FenleLioConnectorInstall.bat")!;
        string[] lines = new StreamReader(stream).ReadToEnd().Split('\n');
        // Collects every line that deletes files, folders or registry keys, or loops over them.
        var removals = lines.Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\s*(rmdir|del|reg delete|for )", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
        Assert.NotEmpty(removals);
        // Each such line must contain the product's name prefix or one of the loop variables D or
        // K.
        Assert.All(removals, l => Assert.Matches("(?i)fenl|%%D|%%K", l));
        // The batch waits for a key press before closing.
        Assert.Contains(lines, l => l.Trim() == "pause");
    }
}
