/*
 * Runs the log cross-reference script against three staged log files, then checks its HTML report
 * for the correlations, the per-side tabs and the time window. It also checks that the script
 * fails when no logs are given. Timestamps are built relative to now, so the staged lines fall
 * inside the script's look-back window, and one hard-coded old line must be filtered out.
 */
using System.Text.RegularExpressions;

namespace ZalbeTec.Tests;

public class CrossReferenceTests
{
    /// <summary>
    /// Returns the inner HTML of the div whose class starts with "tab" and whose id matches. The
    /// lazy match stops at the first closing div that is followed by another div or by the body's
    /// end. A missing tab gives an empty string, so the later Contains asserts fail instead of
    /// throwing.
    /// </summary>
    private static string Tab(string html, string id) =>
        Regex.Match(html, $"<div class=\"tab[^\"]*\" id=\"{id}\">(.*?)</div>\\s*(<div|</body>)", RegexOptions.Singleline).Groups[1].Value;

    [Fact]
    public void Correlation_finds_pairings_cascades_storms_and_categories_inside_the_window()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zalbetec-xref-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "Secure Connect"));
        // Starting half an hour back keeps every offset up to +1800 s in the past and well inside
        // -HoursBack 2.
        var t0 = DateTime.Now.AddMinutes(-30);
        string At(int seconds) => t0.AddSeconds(seconds).ToString("yyyy-MM-dd HH:mm:ss");
        // File names and the subfolder decide where each log lands: the agent log and the
        // subfolder's log go to the host tab, and the headless log goes to the client tab.
        string sentry = Path.Combine(dir, "Agent.log"), secure = Path.Combine(dir, "Secure Connect", "Secure Connect.log");
        string connector = Path.Combine(dir, "win_headless_logs_1.txt");
        File.WriteAllLines(sentry, [
            $"{At(0)} [INFO] Session 4f2a started for alice",
            $"{At(30)} [ERROR] Session 4f2a: authentication failed for alice",
            $"{At(400)} [ERROR] Broker heartbeat timed out",
            "2020-01-01 00:00:00 [ERROR] authentication failed long ago",
        ]);
        File.WriteAllLines(secure, [$"{At(5)} [WARN] Gateway busy"]);
        File.WriteAllLines(connector, [
            $"{At(2)} [INFO] Connecting session 4F2A via relay 127.0.0.1",
            $"{At(60)} [ERROR] Connection reset by relay",
            $"{At(200)} [WARN] Reconnect attempt 1",
            $"{At(260)} [WARN] Reconnect attempt 2",
            $"{At(320)} [WARN] Reconnect attempt 3",
            $"{At(900)} [WARN] Reconnect attempt 4",
            $"{At(1000)} [ERROR] No internet connection",
            $"{At(3000)} [INFO] Session 9999 started",
        ]);

        // All three paths are joined with semicolons into one quoted argument.
        var (code, stdout, stderr) = Ui.RunScript("Invoke-FenleLioLogCrossReference.ps1", $"-HoursBack 2 -LogPaths \"{sentry};{secure};{connector}\"");
        Assert.True(code == 0, stderr);
        // The script prints a single "Report: " line. Single fails if there are zero or several
        // such lines, and Substring(8) drops the eight-character prefix.
        string html = File.ReadAllText(stdout.Split('\n').Single(l => l.StartsWith("Report: ")).Substring(8).Trim());
        string xref = Tab(html, "xref"), hostTab = Tab(html, "host"), clientTab = Tab(html, "client");

        Assert.Contains("<h2>Session pairings: 1</h2>", xref);
        // The session id is 4f2a in the agent log and 4F2A in the connector log, so the pairing
        // matches regardless of case and is reported with the agent-side spelling.
        Assert.Contains("<td>4f2a</td><td>Sentry</td>", xref);
        Assert.Contains("<h2>Failure cascades: 1</h2>", xref);   // Sentry error at +30 s, Connector error at +60 s
        Assert.Contains("Connector: 3 reconnects/disconnects", xref);
        Assert.Contains("<h2>Authentication failures: 1</h2>", xref);
        Assert.Contains("<h2>Client internet outages: 1</h2>", xref);
        Assert.Contains("<h2>Network instability: 2</h2>", xref);
        // The hard-coded old line lies years outside the window, so it must appear nowhere in the
        // report, not only in the cross-reference tab.
        Assert.DoesNotContain("long ago", html);

        Assert.Contains("Broker heartbeat timed out", hostTab);
        Assert.Contains("Gateway busy", hostTab);
        Assert.DoesNotContain("Connection reset", hostTab);
        Assert.Contains("Connection reset by relay", clientTab);
        Assert.DoesNotContain("Broker heartbeat", clientTab);
    }

    [Fact]
    public void Cross_reference_without_logs_fails_with_its_reason()
    {
        // Without -LogPaths the script must exit non-zero and give its reason on stderr.
        var (code, _, stderr) = Ui.RunScript("Invoke-FenleLioLogCrossReference.ps1", "-HoursBack 6");
        Assert.NotEqual(0, code);
        Assert.Contains("No log files given", stderr);
    }
}
