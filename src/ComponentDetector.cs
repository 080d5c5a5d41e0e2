/*
 * Works out whether the three apps are installed and running, and whether Remote Desktop UDP
 * transport is open for them. Install checks search the Uninstall keys for an entry whose
 * DisplayName matches, ignoring case, and take its DisplayVersion. Run checks look for a process
 * by name. The three ComponentStatus results then feed DetectUdpTransport, which reads client-side
 * values only when the client app is present, and host-side values and the firewall rule only when
 * a host app is present. The netsh firewall check is separate and blocking, so callers can show
 * the fast result first and pass the rule's state in later.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZalbeTec;

/// <summary>
/// NotInstalled means no matching Uninstall entry was found. ServiceStopped means an entry exists
/// but no process of that name is running; it is also used for the client app, which is not a
/// service.
/// </summary>
internal enum InstallState { NotInstalled, ServiceStopped, Running }

/// <summary>
/// Where the client app's Uninstall entry was found: the current user's hive, the machine hive, or
/// both.
/// </summary>
internal enum ConnectorScope { None, PerUser, PerMachine, Both }

/// <summary>
/// Version is "" when the entry has no DisplayVersion and null when the app is not installed.
/// IsService is true only for the two host apps.
/// </summary>
internal sealed record ComponentStatus(
    InstallState State,
    string? Version = null,
    bool IsService = false,
    ConnectorScope Scope = ConnectorScope.None);

/// <summary>
/// The four bool flags record which individual blocker was found, so each can be repaired on its
/// own. IsFullyReady is true only when nothing blocks and, if a host app is present, the firewall
/// rule was actually checked.
/// </summary>
internal sealed record UdpTransportStatus(
    Color BulbColor,
    string StatusLabel,
    IReadOnlyList<string> TooltipLines,
    bool FixClientHKLM,
    bool FixClientHKCU,
    bool FixHostTransport,
    bool FixHostFirewall,
    bool IsFullyReady);

// Installed = an uninstall entry with the product's DisplayName; running = its process.
// The UDP checks read the same keys and rule that the Enable/Revert UDP payloads write.
internal static class ComponentDetector
{
    /// <summary>
    /// Opened under both HKCU and HKLM; each subkey is one installed product.
    /// </summary>
    private const string UninstallKey     = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Host-side policy key; SelectTransport = 1 here is treated as forcing TCP.
    /// </summary>
    private const string HostPolicyKey    = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
    /// <summary>
    /// Machine-wide client policy, where fClientDisableUDP = 1 blocks UDP.
    /// </summary>
    private const string ClientPolicyKey  = HostPolicyKey + @"\Client";
    /// <summary>
    /// Per-user client setting, opened under HKCU, which holds its own fClientDisableUDP.
    /// </summary>
    private const string ClientUserKey    = @"Software\Microsoft\Terminal Server Client";
    private const string FirewallRuleName = "FenleLio UDP 3389 Allow";

    /// <summary>
    /// Green means ready, Amber means at least one blocker, and Grey means nothing to check or the
    /// firewall is not yet checked.
    /// </summary>
    private static readonly Color Green = Color.FromArgb(76, 175, 80);
    private static readonly Color Amber = Color.FromArgb(255, 167, 38);
    private static readonly Color Grey  = Color.FromArgb(117, 117, 117);

    public static ComponentStatus DetectSentry() => DetectService("FenleLio Sentry", "FenleLioSentry");

    public static ComponentStatus DetectSecureConnect() => DetectService("FenleLio Secure Connect", "FenleLioSecureConnect");

    public static ComponentStatus DetectConnector()
    {
        // ClickOnce installs register under HKCU (per-user), the MSI under HKLM (per-machine).
        string? perUser    = FindUninstallVersion(Registry.CurrentUser,  "FenleLio Connector");
        // Both hives are always searched, so the scope can report Both.
        string? perMachine = FindUninstallVersion(Registry.LocalMachine, "FenleLio Connector");
        if (perUser == null && perMachine == null) return new ComponentStatus(InstallState.NotInstalled);

        var scope = perUser != null && perMachine != null ? ConnectorScope.Both
                  : perUser != null ? ConnectorScope.PerUser : ConnectorScope.PerMachine;
        // The per-user version wins unless it is empty. For example, a per-user entry without
        // DisplayVersion plus a per-machine entry with one yields the per-machine version.
        string version = string.IsNullOrEmpty(perUser) ? perMachine ?? "" : perUser!;
        // One process check serves whichever scope is installed, and IsService stays false.
        return new ComponentStatus(RunState("FenleLioConnector"), version, false, scope);
    }

    private static ComponentStatus DetectService(string displayName, string processName)
    {
        // Host apps are looked for only in HKLM.
        string? version = FindUninstallVersion(Registry.LocalMachine, displayName);
        return version == null
            ? new ComponentStatus(InstallState.NotInstalled, IsService: true)
            : new ComponentStatus(RunState(processName), version, true);
    }

    private static InstallState RunState(string processName)
    {
        // Any process with this name counts as running. The Process objects are disposed at once,
        // since only the count is used.
        var procs = Process.GetProcessesByName(processName);
        foreach (var p in procs) p.Dispose();
        return procs.Length > 0 ? InstallState.Running : InstallState.ServiceStopped;
    }

    // DisplayVersion ("" when absent) of the entry named displayName; null when there is none.
    private static string? FindUninstallVersion(RegistryKey hive, string displayName)
    {
        try
        {
            using var root = hive.OpenSubKey(UninstallKey);
            if (root == null) return null;
            // Returns on the first entry whose DisplayName matches, ignoring case. Entries that
            // fail to open or have no string DisplayName are skipped.
            foreach (string name in root.GetSubKeyNames())
            {
                using var entry = root.OpenSubKey(name);
                if (string.Equals(entry?.GetValue("DisplayName") as string, displayName, StringComparison.OrdinalIgnoreCase))
                    return entry!.GetValue("DisplayVersion") as string ?? "";
            }
        }
        catch { /* unreadable hive — treat as not installed */ }
        // Also reached when the Uninstall key is missing or when an exception was swallowed above.
        return null;
    }

    private static int? ReadDword(RegistryKey hive, string path, string name)
    {
        try
        {
            using var key = hive.OpenSubKey(path);
            // Only a REG_DWORD value, which the registry returns as int, gives a number. A missing
            // key or value, another value type, or a read error all give null, and callers then
            // treat the setting as not blocking.
            return key?.GetValue(name) is int v ? v : null;
        }
        catch { return null; }
    }

    public static bool CheckUdpFirewallRule()
    {
        // Runs netsh hidden and captures its output. The call waits for netsh to exit, so it is
        // kept out of the fast check.
        var psi = new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{FirewallRuleName}\"")
        {
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            CreateNoWindow         = true,
        };
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit counts as the rule being absent. Otherwise an "Enabled: Yes" line
        // anywhere in the output is enough, so with several rules of that name, one enabled rule
        // suffices.
        return p.ExitCode == 0 && Regex.IsMatch(output, @"Enabled:\s+Yes", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Passes null for the firewall state, so netsh is not run. While a host app is present, the
    /// result therefore cannot be fully ready.
    /// </summary>
    public static UdpTransportStatus DetectUdpTransportFast(
        ComponentStatus sentry, ComponentStatus secure, ComponentStatus connector) =>
        DetectUdpTransport(sentry, secure, connector, null);

    /// <summary>
    /// For use once CheckUdpFirewallRule has run; its result decides fixFirewall.
    /// </summary>
    public static UdpTransportStatus DetectUdpTransportWithFirewall(
        ComponentStatus sentry, ComponentStatus secure, ComponentStatus connector, bool firewallRuleEnabled) =>
        DetectUdpTransport(sentry, secure, connector, firewallRuleEnabled);

    // Client keys matter where the Connector is installed, host keys and the firewall
    // rule where Sentry or Secure Connect is. firewallRuleEnabled is null until checked.
    private static UdpTransportStatus DetectUdpTransport(
        ComponentStatus sentry, ComponentStatus secure, ComponentStatus connector, bool? firewallRuleEnabled)
    {
        // A host app in any state other than NotInstalled makes the host checks apply, even when
        // it is not running.
        bool host   = sentry.State != InstallState.NotInstalled || secure.State != InstallState.NotInstalled;
        bool client = connector.State != InstallState.NotInstalled;
        if (!host && !client)
            return new UdpTransportStatus(Grey, "No FenleLio app installed",
                ["UDP transport is checked once Sentry, Secure Connect or the Connector is installed."],
                false, false, false, false, false);

        // Each flag is set only when its side applies and the value is exactly 1. A value of 0,
        // any other number, or an absent value leaves it false.
        bool fixHklm      = client && ReadDword(Registry.LocalMachine, ClientPolicyKey, "fClientDisableUDP") == 1;
        bool fixHkcu      = client && ReadDword(Registry.CurrentUser,  ClientUserKey,   "fClientDisableUDP") == 1;
        bool fixTransport = host   && ReadDword(Registry.LocalMachine, HostPolicyKey,   "SelectTransport") == 1;
        // An unchecked rule (null) is not a blocker; it only keeps the result from being ready.
        bool fixFirewall  = host   && firewallRuleEnabled == false;

        var lines    = new List<string>();
        var blockers = new List<string>();
        // Adds a ✓ or ✗ line only for checks that apply, and collects the short name of each
        // blocker for the label.
        void Check(bool applies, bool blocks, string blocked, string ok, string shortName)
        {
            if (!applies) return;
            lines.Add(blocks ? "✗ " + blocked : "✓ " + ok);
            if (blocks) blockers.Add(shortName);
        }
        Check(client, fixHklm, "HKLM client policy fClientDisableUDP = 1 disables UDP",
              "HKLM client policy allows UDP", "client policy");
        Check(client, fixHkcu, "HKCU Terminal Server Client fClientDisableUDP = 1 disables UDP",
              "HKCU client setting allows UDP", "client setting");
        Check(host, fixTransport, "Host policy SelectTransport = 1 forces TCP only",
              "Host policy allows UDP", "host policy");
        // With a host app present and no firewall result, this informational line takes the place
        // of the firewall check line.
        if (host && firewallRuleEnabled == null) lines.Add("… Firewall rule '" + FirewallRuleName + "' not checked");
        Check(host && firewallRuleEnabled != null, fixFirewall, "Firewall rule '" + FirewallRuleName + "' missing or disabled",
              "Firewall rule '" + FirewallRuleName + "' enabled", "firewall rule");

        // Example: with only the client app installed and the HKCU value at 1, there is one
        // blocker, so the label is "Blocked: client setting", the colour Amber, and ready is
        // false. With only a host app, every policy open and the firewall null, there are no
        // blockers but ready is still false, giving Grey "Allowed by policy (firewall not
        // checked)".
        bool ready = blockers.Count == 0 && !(host && firewallRuleEnabled == null);
        string label = blockers.Count > 0 ? "Blocked: " + string.Join(", ", blockers)
                     : ready ? "Enabled" : "Allowed by policy (firewall not checked)";
        return new UdpTransportStatus(blockers.Count > 0 ? Amber : ready ? Green : Grey, label, lines,
            fixHklm, fixHkcu, fixTransport, fixFirewall, ready);
    }
}
