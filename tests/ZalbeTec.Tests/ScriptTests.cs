/*
 * Exercises the embedded diagnostic scripts end to end, along with the form logic around them.
 * This covers reachability checks, parsing trace triggers from script output, the automatic trace
 * route, error logging on failure, log reading, the host event dialog and the network monitor.
 * Results are checked through the HTML reports the scripts write; their paths come from a "Report:
 * " stdout line, the reports folder or a path file. Form work goes through Ui on an STA thread,
 * with the message loop pumped while the test waits.
 */
using System.Diagnostics;

namespace ZalbeTec.Tests;

// Runs the embedded scripts through ScriptRunner and stubs/powershell.exe (pwsh), as the form does.
public class ScriptTests
{
    /// <summary>
    /// Calls the form's private static ParseTraceTargets by reflection. The cast fixes its result
    /// as a list of (hostname, ip) tuples in output order.
    /// </summary>
    private static List<(string hostname, string ip)> Parse(string stdout) =>
        (List<(string, string)>)Ui.Call(typeof(MainForm), "ParseTraceTargets", stdout)!;

    [Theory]
    [InlineData("Test-FenleLioBrokerReachability.ps1", "broker.fenlelio.example:443", "gateway.fenlelio.example")]
    [InlineData("Test-FenleLioConnectorReachability.ps1", "relay.fenlelio.example:443", "connect.fenlelio.example")]
    public void Reachability_checks_report_their_own_endpoints(string script, string firstEndpoint, string secondHost)
    {
        // No arguments are passed, so each script checks its built-in endpoints.
        var (code, stdout, _) = Ui.RunScript(script, "");
        Assert.Equal(0, code);
        Assert.Contains(firstEndpoint + "  DNS", stdout);
        string report = File.ReadAllText(stdout.Split('\n').Single(l => l.StartsWith("Report: ")).Substring(8).Trim());
        Assert.Contains(secondHost, report);
    }

    [Fact]
    public void Trace_trigger_lines_are_parsed_once_per_ip()
    {
        // The input mixes CRLF and LF endings. Ordinary result lines are ignored, and only lines
        // starting with TRACE_TARGET yield targets.
        var targets = Parse("relay.fenlelio.example:443  DNS OK  TCP FAIL\r\n" +
                            "TRACE_TARGET ip=127.0.0.1 host=relay.fenlelio.example\r\n" +
                            "TRACE_TARGET ip=127.0.0.1 host=connect.fenlelio.example\r\n" +
                            "TRACE_TARGET ip=127.0.0.2 host=connect.fenlelio.example\n");
        Assert.Equal([("relay.fenlelio.example", "127.0.0.1"), ("connect.fenlelio.example", "127.0.0.2")], targets);
        // A fully successful check prints no trigger line, so nothing is traced.
        Assert.Empty(Parse("broker.fenlelio.example:443  DNS OK  TCP OK  HTTPS OK (HTTP 200)\r\n"));
    }

    [Fact]
    public void A_failed_reachability_check_fires_a_trace_route_that_reports_the_loopback_hop()
    {
        // Snapshots the existing trace reports so that only a file made by this run is picked up.
        var before = Ui.Reports("TraceRoute");
        // The trace keeps running after the call returns, which is why the test polls for its
        // report.
        Ui.WithForm(form => Ui.Call(form, "FireAutoTraceRoute", Parse("TRACE_TARGET ip=127.0.0.1 host=relay.fenlelio.example")));
        string? report = null;
        // The report is read only once it holds the closing html tag, so a file still being
        // written is never read half done. The wait lasts up to 60 s.
        Assert.True(SpinWait.SpinUntil(() => (report = Ui.Reports("TraceRoute").Except(before).FirstOrDefault()) != null
                                             && File.ReadAllText(report).Contains("</html>"), 60_000));
        string html = File.ReadAllText(report!);
        Assert.Contains("relay.fenlelio.example (127.0.0.1)", html);
        // The first hop towards a loopback target is the loopback address itself.
        Assert.Matches(@"<td>1</td><td>127\.0\.0\.1</td>", html);
    }

    [Fact]
    public void A_script_that_exits_non_zero_leaves_its_error_in_the_error_log()
    {
        // A missing targets file makes the script fail.
        var (code, _, _) = Ui.RunScript("Test-FenleLioTraceRoute.ps1", "-TargetsFile \"/nonexistent/targets.json\"");
        Assert.NotEqual(0, code);
        // The runner appends the script name, its exit code and its error text to a shared error
        // log; the error text carries the bad path.
        string log = File.ReadAllText(ScriptRunner.ErrorLogPath);
        Assert.Contains("Test-FenleLioTraceRoute.ps1 exited with code", log);
        Assert.Contains("/nonexistent/targets.json", log);
    }

    [Fact]
    public void Read_logs_formats_each_component_log_and_marks_errors_and_warnings()
    {
        // ProgramFiles is pointed at a fresh temp folder for this process, so the script finds the
        // staged agent log there. The connector log goes under the real roaming AppData with a
        // test-only name and is deleted afterwards.
        string programFiles = Path.Combine(Path.GetTempPath(), "zalbetec-pf-" + Guid.NewGuid().ToString("N"));
        string sentry = Path.Combine(programFiles, "FenleLio", "Sentry", "Agent.log");
        string connector = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenleLio Connector", "win_headless_logs_zalbetec-test.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(sentry)!);
        Directory.CreateDirectory(Path.GetDirectoryName(connector)!);
        File.WriteAllText(sentry, "2026-12-11 10:00:00 [INFO] Agent started\n2026-12-11 10:00:01 [ERROR] Broker rejected the agent\n");
        // The report drops the milliseconds of this timestamp and shows whole seconds.
        File.WriteAllText(connector, "2026-12-11 10:00:02.120 [WARN] Relay slow\n");
        Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
        try
        {
            var (code, stdout, _) = Ui.RunScript("Read-FenleLioLogs.ps1", "");
            Assert.Equal(0, code);
            string html = File.ReadAllText(stdout.Split('\n').Single(l => l.StartsWith("Report: ")).Substring(8).Trim());
            // ERROR rows get the error class and WARN rows the warn class; INFO rows get no class.
            Assert.Contains("<tr class='error'><td>2026-12-11 10:00:01</td><td>ERROR</td><td>Broker rejected the agent</td></tr>", html);
            Assert.Contains("<tr class='warn'><td>2026-12-11 10:00:02</td><td>WARN</td><td>Relay slow</td></tr>", html);
            Assert.Contains("<tr><td>2026-12-11 10:00:00</td><td>INFO</td>", html);
        }
        finally
        {
            // Setting the variable to null removes it for this process, so later tests see the
            // normal lookup.
            Environment.SetEnvironmentVariable("ProgramFiles", null);
            File.Delete(connector);
        }
    }

    [Fact]
    public void Host_event_check_runs_for_the_preset_clicked_after_custom_and_reports_unreadable_sources()
    {
        // The reports folder is emptied first so that the Single at the end finds only this run's
        // report.
        Ui.ClearReports();
        Ui.WithForm(form =>
        {
            // The dialog is modal: a timer inside its loop checks Custom, goes back to the 24 hours preset and runs.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Host Event Check");
                if (dlg == null) return;
                // The timer stops before the clicks so the dialog is driven only once.
                timer.Stop();
                // AllControls flattens nested controls, so the radio buttons and the Run button
                // are found wherever they sit.
                var controls = ((IEnumerable<Control>)Ui.Call(typeof(MainForm), "AllControls", dlg.Controls)!).ToList();
                // Custom is clicked first and the preset after it. This proves the run uses the
                // preset chosen last, not the custom range.
                controls.OfType<RadioButton>().Single(r => r.Text == "Custom:").PerformClick();
                controls.OfType<RadioButton>().Single(r => r.Text == "24 hours (default)").PerformClick();
                controls.OfType<Button>().Single(b => b.Text == "Run").PerformClick();
            };
            timer.Start();
            Ui.Get<Button>(form, "_btnHostEventCheck").PerformClick();
            // One grid row means the finished report has been listed. The check may take up to two
            // minutes.
            Assert.True(Ui.Until(() => Ui.Get<DataGridView>(form, "_grid").Rows.Count == 1, 120_000));
        });
        string html = File.ReadAllText(Ui.Reports("HostEventCheck").Single());
        Assert.Contains("Window: last 24 hour(s)", html);
        // The Security log cannot be read here. That section reports it as unavailable with a
        // reason instead of failing the whole run.
        Assert.Contains("<h3>Failed logons (Security 4625)</h3><p class='na'>Unavailable:", html);
        Assert.Contains("<td>RDS services</td>", html);
    }

    [Fact]
    public void Network_monitor_runs_until_stopped_and_its_report_opens_from_the_path_file()
    {
        Ui.WithForm(form =>
        {
            var button = Ui.Get<Button>(form, "_btnNetMon");
            button.PerformClick();
            Assert.Equal("Stop Network Monitor", button.Text);
            // Four seconds give the monitor time to probe before it is stopped.
            Ui.Pump(4000);
            button.PerformClick();
            // Stopping is not immediate: the button shows an interim text until the monitor has
            // finished and written its report.
            Assert.Equal("Stopping…", button.Text);
            Assert.True(Ui.Until(() => button.Text == "Run Network Monitor", 30_000));
        });
        // The monitor writes its report path into this file in the temp ZalbeTec folder.
        string path = File.ReadAllText(Path.Combine(Path.GetTempPath(), "ZalbeTec", "netmon-report-path.txt")).Trim();
        string html = File.ReadAllText(path);
        Assert.Contains("broker.fenlelio.example:443", html);
        Assert.Contains("UNREACHABLE", html);
    }
}
