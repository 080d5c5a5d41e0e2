/*
 * Handles the form's buttons and keeps the status, report and session panels in step with what
 * they start. Diagnostics run as embedded PowerShell scripts through ScriptRunner. Their
 * completion callbacks are marshalled back to the UI thread with BeginInvoke, and the report grid
 * is reloaded there. The network monitor runs as a long-lived child process that is stopped by
 * writing an empty flag file instead of killing it. When that process exits, the form resets the
 * toggle and opens the HTML report whose path the script leaves in a second file. Certificate
 * trust and UDP settings change through elevated processes that the UI thread waits on with
 * timeouts, and each then re-reads the real state to redraw the buttons.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZalbeTec;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Maps an install state to a dot colour, a label text and a text colour. Any state other than
    /// ServiceStopped or Running, including unlisted enum values, shows as Not installed. The
    /// stopped wording depends on IsService, so a stopped component that is not a service reads
    /// "Installed (not running)".
    /// </summary>
    private static void ApplyStatus(Panel dot, Label lbl, ComponentStatus status)
    {
        var (dotColor, text, textColor) = status.State switch
        {
            InstallState.ServiceStopped => (Color.FromArgb(0xFF, 0xA7, 0x26), status.IsService ? "Installed (service stopped)" : "Installed (not running)", Color.FromArgb(0xFF, 0xA7, 0x26)),
            InstallState.Running        => (Color.FromArgb(0x4C, 0xAF, 0x50), "Running",                            Color.FromArgb(0x4C, 0xAF, 0x50)),
            _                           => (Color.FromArgb(0x75, 0x75, 0x75), "Not installed",                      ColorTranslator.FromHtml("#9aa0a6"))
        };
        dot.BackColor = dotColor;
        dot.Invalidate();
        lbl.Text      = text;
        lbl.ForeColor = textColor;
    }

    /// <summary>
    /// Clears and rebuilds the grid on every call, so refreshing after each diagnostic never
    /// duplicates rows.
    /// </summary>
    private void RefreshReports()
    {
        _grid.Rows.Clear();
        foreach (var entry in ReportScanner.Scan())
            _grid.Rows.Add(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), entry.ProbeType, entry.FilePath);

        // The support button is enabled only when at least one report row exists, and its tooltip
        // then switches from the "run a diagnostic first" hint to the bundling description.
        bool hasReports = _grid.Rows.Count > 0;
        _btnContactSupport.Enabled = hasReports;
        _toolTip.SetToolTip(_btnContactSupport, hasReports
            ? "Bundles selected reports into a ZIP and guides you through attaching them to a FenleLio support chat."
            : "Run a diagnostic first to generate a report.");
    }

    /// <summary>
    /// The button reflects the trust state read now, not the last action taken, which is why it is
    /// called again after every apply or remove attempt, including failed ones.
    /// </summary>
    private void RefreshCertState()
    {
        if (Program.IsCertTrusted())
        {
            _btnTrustCert.Text      = "Certificate Trust Fix ✓";
            _btnTrustCert.ForeColor = ASuccess;
        }
        else
        {
            _btnTrustCert.Text      = "Certificate Trust Fix";
            _btnTrustCert.ForeColor = ThemeSettings.IsDark ? Color.White : LtText;
        }
    }

    /// <summary>
    /// Broker and connector checks use the capturing runner so their stdout can trigger automatic
    /// traceroutes. Trace route and log reading use the plain runner.
    /// </summary>
    private void OnBrokerClick(object? sender, EventArgs e) =>
        RunReachabilityScript("Test-FenleLioBrokerReachability.ps1");
    private void OnHostEventCheckClick(object? sender, EventArgs e) =>
        ShowHostEventCheckModal();
    private void OnCrossRefLogsClick(object? sender, EventArgs e) =>
        ShowCrossRefLogsModal();
    private void OnConnectorClick(object?  sender, EventArgs e) =>
        RunReachabilityScript("Test-FenleLioConnectorReachability.ps1");

    private void OnTraceRouteClick(object?  sender, EventArgs e) => RunScript("Test-FenleLioTraceRoute.ps1");
    private void OnLogsClick(object?        sender, EventArgs e) => RunScript("Read-FenleLioLogs.ps1", "-OpenAfter");

    /// <summary>
    /// _netMonRunning is set only after a child process has actually started, and it is cleared
    /// only in OnNetMonExited.
    /// </summary>
    private void OnNetMonClick(object? sender, EventArgs e)
    {
        if (_netMonRunning) StopNetMon();
        else StartNetMon();
    }

    private void StartNetMon()
    {
        try
        {
            // Ensure the stop flag directory exists and clear the stale report path
            Directory.CreateDirectory(Path.GetDirectoryName(NetMonStopFlagPath)!);
            // Deleting the report-path file up front means a path left by an earlier run cannot be
            // opened when this run exits. File.Delete does not throw when the file is absent.
            File.Delete(NetMonReportPathFile);

            // Preflight: extract tracert script before launching so we can pass its
            // path into the child PowerShell. If extraction fails, we proceed
            // without the in-window traceroute option.
            string traceRouteArg = "";
            // The traceroute script is extracted first so that its path can be handed to the
            // monitor. If extraction fails, the argument stays empty and the monitor still
            // launches.
            try
            {
                string tracertExtracted = ScriptRunner.EnsureExtracted("Test-FenleLioTraceRoute.ps1");
                traceRouteArg = $"-TraceRouteScript \"{tracertExtracted}\"";
            }
            catch { /* tracert script unavailable — continue without traceroute menu option */ }

            var proc = ScriptRunner.Run("Test-FenleLioNetworkMonitor.ps1", traceRouteArg);
            // A null process means nothing was started, so the toggle state and button text are
            // left unchanged.
            if (proc == null) return;

            _netMonProcess       = proc;
            _netMonRunning       = true;
            _btnNetMon.Text      = "Stop Network Monitor";

            // Exited is raised only when EnableRaisingEvents is true. It is raised off the UI
            // thread, so the handler posts OnNetMonExited back with BeginInvoke.
            proc.EnableRaisingEvents = true;
            proc.Exited += (_, _) =>
            {
                BeginInvoke(OnNetMonExited);
            };
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error launching Network Monitor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Signals the monitor to stop by creating an empty flag file. The button stays disabled until
    /// OnNetMonExited re-enables it, and that only happens once the process exits.
    /// </summary>
    private void StopNetMon()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NetMonStopFlagPath)!);
            File.WriteAllText(NetMonStopFlagPath, "");
        }
        catch { /* non-fatal */ }

        _btnNetMon.Text   = "Stopping…";
        _btnNetMon.Enabled = false;
    }

    /// <summary>
    /// Runs on the UI thread once the monitor process has exited. It resets the toggle before
    /// reloading reports, so the button is usable again even if opening the report fails.
    /// </summary>
    private void OnNetMonExited()
    {
        _netMonProcess       = null;
        _netMonRunning       = false;
        _btnNetMon.Enabled   = true;
        _btnNetMon.Text      = "Run Network Monitor";

        RefreshReports();

        // If an HTML report was written, open it so the user sees the results.
        try
        {
            if (File.Exists(NetMonReportPathFile))
            {
                // The file's contents are trimmed so that a trailing newline written by the script
                // does not break the existence check.
                string reportPath = File.ReadAllText(NetMonReportPathFile).Trim();
                // The path is opened only if it is non-empty, exists and ends in .html in any
                // letter case. An empty or non-HTML path is silently skipped.
                if (reportPath.Length > 0 && File.Exists(reportPath) &&
                    reportPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    // UseShellExecute hands the file to the default handler for .html files rather
                    // than starting it as an executable.
                    Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true });
                }
            }
        }
        catch { /* non-fatal — RefreshReports still ran above */ }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Graceful shutdown of network monitor — write stop flag and allow up to 5s to flush
        if (_netMonRunning && _netMonProcess != null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(NetMonStopFlagPath)!);
                File.WriteAllText(NetMonStopFlagPath, "");
            }
            catch { /* non-fatal */ }
            // Closing waits at most 5000 ms on the UI thread. If the monitor has not exited by
            // then, closing continues and that process is not killed here.
            _netMonProcess.WaitForExit(5000);
        }

        // Tear down the session monitor
        try
        {
            if (_monitor != null)
            {
                // The handlers are detached before Dispose so that no event raised during teardown
                // reaches a form that is closing.
                _monitor.StateChanged              -= OnSessionStateChanged;
                _monitor.CaptureCompleted          -= OnCaptureCompleted;
                _monitor.AvailableSessionsChanged  -= OnAvailableSessionsChanged;
                _monitor.Dispose();
                _monitor = null;
                // The picker timer is stopped only inside this block, that is, only when a monitor
                // still exists.
                StopPickerRefreshTimer();
            }
        }
        catch { /* non-fatal */ }

        // Kill the Session Report PowerShell process if it is still running,
        // so it does not outlive the app.
        try
        {
            // HasExited is checked before Kill. Kill and Dispose sit in separate try blocks, so a
            // failing Kill still lets Dispose run and the field be cleared.
            if (_sessionReportProcess != null && !_sessionReportProcess.HasExited)
                _sessionReportProcess.Kill();
        }
        catch { /* non-fatal */ }
        try
        {
            _sessionReportProcess?.Dispose();
            _sessionReportProcess = null;
        }
        catch { /* non-fatal */ }

        base.OnFormClosing(e);
    }

    /// <summary>
    /// Launch exceptions thrown synchronously are shown as an error dialog. Completion is reported
    /// later through the exit-code callback.
    /// </summary>
    private void RunScript(string scriptName, string scriptArgs = "")
    {
        try
        {
            // The callback may run off the UI thread, so all control and dialog work is posted
            // with BeginInvoke. Reports refresh whatever the outcome, and any non-zero code adds a
            // warning that points at ScriptRunner.ErrorLogPath.
            ScriptRunner.RunDiagnostic(scriptName, scriptArgs, exitCode =>
            {
                BeginInvoke(() =>
                {
                    RefreshReports();
                    if (exitCode != 0)
                        MessageBox.Show(
                            $"The diagnostic exited with code {exitCode}.\n" +
                            $"Details written to:\n{ScriptRunner.ErrorLogPath}",
                            "Diagnostic Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error launching script", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs a reachability script and captures its stdout so trace-target lines
    /// can be parsed and a Test-FenleLioTraceRoute run launched fire-and-forget
    /// for the matches.
    /// </summary>
    private void RunReachabilityScript(string scriptName)
    {
        try
        {
            // The third callback value is ignored; only the exit code and stdout are used.
            ScriptRunner.RunDiagnosticCapture(scriptName, "", (exitCode, stdout, _) =>
            {
                BeginInvoke(() =>
                {
                    RefreshReports();
                    if (exitCode != 0)
                    {
                        MessageBox.Show(
                            $"The diagnostic exited with code {exitCode}.\n" +
                            $"Details written to:\n{ScriptRunner.ErrorLogPath}",
                            "Diagnostic Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // Stdout is parsed even when the exit code is non-zero. A failing check that
                    // still printed trace lines therefore starts traceroutes, after the modal
                    // warning is dismissed.
                    var targets = ParseTraceTargets(stdout);
                    if (targets.Count > 0)
                        FireAutoTraceRoute(targets);
                });
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error launching script", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Extracts trace targets from the reachability script's stdout.
    /// Deduplicates by IP (case insensitive) so the same address
    /// doesn't trigger duplicate traces.
    /// </summary>
    private static List<(string hostname, string ip)> ParseTraceTargets(string stdout)
    {
        // A null or empty stdout returns an empty list, and the caller then skips the traceroute
        // launch.
        var result = new List<(string hostname, string ip)>();
        if (string.IsNullOrEmpty(stdout)) return result;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match m in TraceTriggerRegex.Matches(stdout))
        {
            string ip       = m.Groups[1].Value;
            string hostname = m.Groups[2].Value;
            if (seen.Add(ip))
                result.Add((hostname, ip));
        }

        return result;
    }

    private void FireAutoTraceRoute(List<(string hostname, string ip)> targets)
    {
        try
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "ZalbeTec");
            Directory.CreateDirectory(tempDir);
            // The file name carries a timestamp down to the second. Two calls within the same
            // second therefore write to the same path, and the later payload replaces the earlier
            // one.
            string jsonPath = Path.Combine(
                tempDir,
                $"tracert-targets-{DateTime.Now:yyyyMMddHHmmss}.json");

            var payload = targets
                .Select(t => new { hostname = t.hostname, ip = t.ip })
                .ToArray();
            File.WriteAllText(jsonPath, System.Text.Json.JsonSerializer.Serialize(payload));

            // The traceroute is not awaited and no completion callback is registered, so its
            // result does not refresh the report grid here.
            ScriptRunner.LaunchFireAndForget(
                "Test-FenleLioTraceRoute.ps1",
                $"-TargetsFile \"{jsonPath}\"");
        }
        catch (Exception ex)
        {
            // Don't bother the user with success/failure UI for this side effect.
            // Log to the standard error log so it's still discoverable for troubleshooting.
            try
            {
                // The temp folder is recomputed here because the try block's variable is out of
                // scope. The error is appended to last-error.log in that folder.
                string tempDir = Path.Combine(Path.GetTempPath(), "ZalbeTec");
                Directory.CreateDirectory(tempDir);
                File.AppendAllText(
                    Path.Combine(tempDir, "last-error.log"),
                    $"\r\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] FireAutoTraceRoute failed: {ex.Message}\r\n");
            }
            catch { /* tempdir may itself be unwritable in extreme cases */ }
        }
    }

    /// <summary>
    /// One button both applies and removes trust, chosen by the current state. Each path asks for
    /// confirmation first, then passes a flag to LaunchElevatedOp.
    /// </summary>
    private void OnTrustCertClick(object? sender, EventArgs e)
    {
        if (Program.IsCertTrusted())
        {
            var result = MessageBox.Show(
                "This will remove the FenleLio signing certificate trust from HKEY_LOCAL_MACHINE. " +
                "The \"Unverified Publisher\" prompt will reappear for FenleLio .rdp files. Continue?",
                "Remove FenleLio Certificate Trust",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            LaunchElevatedOp("--remove-thumbprint");
        }
        else
        {
            var result = MessageBox.Show(
                "Adds the FenleLio code-signing certificate thumbprint to Windows policy (HKEY_LOCAL_MACHINE), " +
                "suppressing the \"Unverified Publisher\" warning for .rdp files signed by FenleLio.\n\n" +
                "Administrator approval is required. Continue?",
                "Trust FenleLio RDP Signing Certificate",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            LaunchElevatedOp("--apply-thumbprint");
        }
    }

    /// <summary>
    /// Performs the elevated registry operation. If the toolkit is already running
    /// as administrator, the operation runs in-process. Otherwise, the toolkit
    /// re-launches itself via UAC elevation with the appropriate flag and waits
    /// for that process to finish before refreshing the button state.
    /// </summary>
    private void LaunchElevatedOp(string arg)
    {
        // When already elevated, any flag other than --apply-thumbprint is treated as removal and
        // handled in-process.
        if (Program.IsElevated)
        {
            // Run the registry operation directly — no sub-process needed.
            bool ok = arg == "--apply-thumbprint"
                ? Program.SetThumbprint()
                : Program.ClearThumbprint();
            if (!ok)
                MessageBox.Show(
                    "Registry operation failed. Check permissions.",
                    "Operation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The state is re-read after an in-process attempt whether it succeeded or failed.
            RefreshCertState();
            return;
        }

        try
        {
            // The runas verb only takes effect with UseShellExecute set to true. It relaunches
            // this same executable elevated, with the flag as its only argument.
            var psi = new ProcessStartInfo
            {
                FileName        = Application.ExecutablePath,
                Arguments       = arg,
                Verb            = "runas",
                UseShellExecute = true
            };
            using var proc = Process.Start(psi);
            // Blocks the UI thread for up to 30 s. After the timeout, the state is refreshed even
            // if the elevated copy is still running, so the button may still show the old state.
            proc?.WaitForExit(30_000);
        }
        catch (Exception ex) when (ex.HResult == -2147467259)
        {
            // An exception with this HResult returns without refreshing the button. Any other
            // exception is swallowed, and the state is re-read below.
            return;
        }
        catch { /* swallow — RefreshCertState reflects whatever state actually results */ }
        RefreshCertState();
    }

    private void OnConnectorRepairClick(object? sender, EventArgs e)
    {
        // When the app runs elevated, this handler returns without a prompt, so the repair only
        // starts from a non-elevated instance.
        if (Program.IsElevated) return;

        var result = MessageBox.Show(
            "This will clean up the per-user ClickOnce cache and FenleLio Connector " +
            "installation files to resolve failed Connector installations. Other " +
            "ClickOnce applications are not affected.\n\n" +
            "A console window will open showing progress. Press any key in that window " +
            "when finished. Continue?",
            "Fix Connector Install Issues",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (result != DialogResult.Yes) return;

        try
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "ZalbeTec");
            Directory.CreateDirectory(tempDir);
            string batPath = Path.Combine(tempDir, "Repair-FenleLioConnectorInstall.bat");

            // The batch file is read from a manifest resource named by its bare file name. It is
            // copied to the temp folder on every click, and File.Create overwrites any earlier
            // copy.
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Repair-FenleLioConnectorInstall.bat");
            // A missing resource is reported to the user, and no file is written.
            if (stream == null)
            {
                MessageBox.Show("Repair script not found in application resources.",
                    "Resource Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using var fs = File.Create(batPath);
            stream.CopyTo(fs);
            // The stream is closed explicitly before launch. Otherwise the using declaration would
            // keep the file open until the method returns, while the shell is already starting it.
            fs.Close();

            Process.Start(new ProcessStartInfo(batPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to launch repair script:\n\n" + ex.Message,
                "Launch Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnEnableUdpClick(object? sender, EventArgs e)
    {
        var status = _lastUdpStatus;
        // Nothing happens until a UDP status snapshot has been computed. All later decisions use
        // this snapshot, not a fresh read.
        if (status == null) return;

        // ── Already fully enabled — offer to revert to TCP-only ──────────
        if (status.IsFullyReady)
        {
            var revertResult = MessageBox.Show(
                "UDP transport is currently fully enabled.\n\n" +
                "This will revert to TCP-only settings:\n" +
                "  • Set fClientDisableUDP to 1 (client)\n" +
                "  • Set SelectTransport to 1 (host)\n" +
                "  • Disable the FenleLio UDP 3389 firewall rule\n\n" +
                "Administrator approval is required. Continue?",
                "Revert UDP Transport",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (revertResult != DialogResult.Yes) return;

            string revertLogDir = Path.Combine(Path.GetTempPath(), "ZalbeTec");
            // The revert script is fixed text apart from the log directory. Single quotes in that
            // directory are doubled so it stays a valid single-quoted PowerShell literal. Each of
            // the four changes has its own try/catch, so one failure is logged and the rest still
            // run.
            string revertPayload =
                $"$UdpLogDir = '{revertLogDir.Replace("'", "''")}'\n\r\n" +
                "$results = @()\r\n" +
                "$ts = (Get-Date).ToString('yyyy-MM-dd HH:mm:ss')\r\n\r\n" +
                "try {\r\n" +
                "    $path = 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\Terminal Services\\Client'\r\n" +
                "    if (-not (Test-Path $path)) { New-Item -Path $path -Force | Out-Null }\r\n" +
                "    Set-ItemProperty -Path $path -Name 'fClientDisableUDP' -Value 1 -Type DWord -Force\r\n" +
                "    $results += '[{0}] OK: HKLM fClientDisableUDP set to 1 (UDP disabled)' -f $ts\r\n" +
                "} catch {\r\n" +
                "    $results += '[{0}] FAIL: HKLM fClientDisableUDP - {1}' -f $ts, $_.Exception.Message\r\n" +
                "}\r\n\r\n" +
                "try {\r\n" +
                "    $path = 'HKCU:\\SOFTWARE\\Microsoft\\Terminal Server Client'\r\n" +
                "    if (-not (Test-Path $path)) { New-Item -Path $path -Force | Out-Null }\r\n" +
                "    Set-ItemProperty -Path $path -Name 'fClientDisableUDP' -Value 1 -Type DWord -Force\r\n" +
                "    $results += '[{0}] OK: HKCU fClientDisableUDP set to 1 (UDP disabled)' -f $ts\r\n" +
                "} catch {\r\n" +
                "    $results += '[{0}] FAIL: HKCU fClientDisableUDP - {1}' -f $ts, $_.Exception.Message\r\n" +
                "}\r\n\r\n" +
                "try {\r\n" +
                "    $path = 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\Terminal Services'\r\n" +
                "    if (-not (Test-Path $path)) { New-Item -Path $path -Force | Out-Null }\r\n" +
                "    Set-ItemProperty -Path $path -Name 'SelectTransport' -Value 1 -Type DWord -Force\r\n" +
                "    $results += '[{0}] OK: HKLM SelectTransport set to 1 (TCP-only)' -f $ts\r\n" +
                "} catch {\r\n" +
                "    $results += '[{0}] FAIL: HKLM SelectTransport - {1}' -f $ts, $_.Exception.Message\r\n" +
                "}\r\n\r\n" +
                "try {\r\n" +
                "    $rule = Get-NetFirewallRule -DisplayName 'FenleLio UDP 3389 Allow' -ErrorAction SilentlyContinue\r\n" +
                "    if ($rule) {\r\n" +
                "        Disable-NetFirewallRule -DisplayName 'FenleLio UDP 3389 Allow' -ErrorAction Stop\r\n" +
                "        $results += '[{0}] OK: Disabled FenleLio UDP 3389 Allow rule' -f $ts\r\n" +
                "    }\r\n" +
                "} catch {\r\n" +
                "    $results += '[{0}] FAIL: Firewall rule - {1}' -f $ts, $_.Exception.Message\r\n" +
                "}\r\n\r\n" +
                "if (-not (Test-Path $UdpLogDir)) { New-Item -Path $UdpLogDir -ItemType Directory -Force | Out-Null }\r\n" +
                "$results | Out-File -FilePath (Join-Path $UdpLogDir 'udp-policy-changes.log') -Append -Encoding utf8\r\n";

            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces. This keeps the script's quotes and newlines out of command-line parsing.
            string encodedRevert = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(revertPayload));
            try
            {
                var revertPsi = new ProcessStartInfo
                {
                    FileName        = "powershell.exe",
                    Arguments       = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encodedRevert,
                    Verb            = "runas",
                    UseShellExecute = true,
                    WindowStyle     = ProcessWindowStyle.Hidden
                };
                using var proc = Process.Start(revertPsi);
                // Waits up to 60 s for the hidden elevated script before the statuses are re-read.
                proc?.WaitForExit(60_000);
            }
            catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
            {
                // This error code returns quietly. Unlike the enable path, it writes no audit
                // entry and does not refresh statuses.
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to revert:\n\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            RefreshStatuses();
            return;
        }

        // ── Build confirmation message listing only the fixes that apply ──
        if (!status.FixClientHKLM && !status.FixClientHKCU &&
            !status.FixHostTransport && !status.FixHostFirewall)
            return;

        // Execution reaches this point only when at least one fix flag is set. With none set, the
        // handler has already returned without a prompt.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("The following changes will be applied to enable UDP transport:");
        sb.AppendLine();
        if (status.FixClientHKLM)   sb.AppendLine("  • Set HKLM\\...\\Client\\fClientDisableUDP to 0");
        if (status.FixClientHKCU)   sb.AppendLine("  • Set HKCU\\...\\Terminal Server Client\\fClientDisableUDP to 0");
        if (status.FixHostTransport) sb.AppendLine("  • Set HKLM\\...\\Terminal Services\\SelectTransport to 0");
        if (status.FixHostFirewall)  sb.AppendLine("  • Create inbound UDP 3389 allow firewall rule");
        sb.AppendLine();
        sb.AppendLine("These changes require administrator privileges. You will see a UAC prompt.");
        sb.AppendLine();
        // The Group Policy warning is added only when a registry change is pending. A
        // firewall-only fix leaves it out.
        if (status.FixClientHKLM || status.FixClientHKCU || status.FixHostTransport)
        {
            sb.AppendLine("If any of these settings are enforced by Group Policy, they will revert on the next policy refresh.");
            sb.AppendLine();
        }
        sb.AppendLine("Changes take effect immediately for the firewall, on the next Connector launch for client-side keys, and on the next session for host-side keys.");
        sb.AppendLine();
        sb.Append("Continue?");

        var result = MessageBox.Show(
            sb.ToString(),
            "Enable UDP Transport",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (result != DialogResult.Yes) return;

        // ── Single elevated PowerShell instance applies all fixes ─
        string logDir = Path.Combine(Path.GetTempPath(), "ZalbeTec");
        // Only the pending fixes are passed, so one elevated process and one UAC prompt cover all
        // of them.
        string payload = BuildEnableUdpPayload(
            status.FixClientHKLM, status.FixClientHKCU,
            status.FixHostTransport, status.FixHostFirewall,
            logDir);
        // Encoded the same way as the revert script, as UTF-16LE Base64 for -EncodedCommand.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(payload));

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName        = "powershell.exe",
                Arguments       = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                Verb            = "runas",
                UseShellExecute = true,
                WindowStyle     = ProcessWindowStyle.Hidden
            };
            using var proc = Process.Start(psi);
            // A timeout does not stop the flow. Statuses are re-read after at most 60 s, even if
            // the script is still running.
            proc?.WaitForExit(60_000);
        }
        catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
        {
            // UAC cancelled — write a local audit entry so the cancellation is
            // discernible from a clean state when reviewing the log later.
            WriteUdpAuditEntry(
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] USER_CANCELLED: UAC declined for Enable UDP Transport " +
                $"(pending fixes: HKLM={status.FixClientHKLM} HKCU={status.FixClientHKCU} " +
                $"SelectTransport={status.FixHostTransport} Firewall={status.FixHostFirewall})");
            // The cancellation is logged above, before this dialog, so the audit entry exists even
            // if the user dismisses the dialog.
            MessageBox.Show(
                "Enable UDP Transport requires administrator privileges. " +
                "The changes were cancelled.",
                "Elevation Required",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        catch (Exception ex)
        {
            // Other failure while launching the elevated process.
            MessageBox.Show("Failed to apply changes:\n\n" + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The UDP status is re-read so the next click sees the new snapshot and can offer revert
        // once every fix has been applied.
        RefreshStatuses();
    }

    /// <summary>
    /// Builds the PowerShell payload that performs the registry / firewall changes
    /// for the Enable UDP Transport button.
    /// </summary>
    private static string BuildEnableUdpPayload(
        bool fixHklm, bool fixHkcu, bool fixHostTransport, bool fixHostFirewall,
        string logDir)
    {
        // Prepends PowerShell variable assignments to the shared UdpFixPayload script body. For
        // example, fixHklm true and the rest false gives $FixClientHKLM = $true, then three $false
        // lines, then $UdpLogDir with its quotes doubled.
        string quotedLogDir = logDir.Replace("'", "''");
        return
            $"$FixClientHKLM = {(fixHklm             ? "$true" : "$false")}\n" +
            $"$FixClientHKCU = {(fixHkcu             ? "$true" : "$false")}\n" +
            $"$FixHostTransport = {(fixHostTransport ? "$true" : "$false")}\n" +
            $"$FixHostFirewall = {(fixHostFirewall   ? "$true" : "$false")}\n" +
            $"$UdpLogDir = '{quotedLogDir}'\n" +
            UdpFixPayload;
    }

    /// <summary>
    /// Appends one UTF-8 line to the same udp-policy-changes.log file that the revert script
    /// writes, so a cancellation shows up beside applied changes. Any I/O failure is ignored.
    /// </summary>
    private static void WriteUdpAuditEntry(string line)
    {
        try
        {
            string logDir  = Path.Combine(Path.GetTempPath(), "ZalbeTec");
            string logPath = Path.Combine(logDir, "udp-policy-changes.log");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(logPath, line + "\r\n", System.Text.Encoding.UTF8);
        }
        catch { /* non-fatal */ }
    }

    private void OnStartStopMonitor(object? sender, EventArgs e)
    {
        // No monitor means it was never created or has already been disposed in OnFormClosing.
        if (_monitor == null) return;

        if (_monitor.IsRunning)
        {
            _monitor.Stop();
            StopPickerRefreshTimer();
            // Stopping resets the panel to its neutral look and empties the picker, so a stale
            // selection is not kept.
            ApplyStoppedSessionState();
            return;
        }

        // Force an immediate enumeration so the picker dropdown is populated
        // before the user clicks it. The timer will continue to refresh after.
        RebuildPicker(RdpSessionEnumerator.Enumerate(), OutgoingSessionEnumerator.Enumerate());
        // The picker is filled synchronously from both the RDP and the outgoing session
        // enumerators before Start, so the dropdown already has entries when monitoring begins.
        _monitor.Start();
        StartPickerRefreshTimer();

        _btnStartMonitor.Text = "Stop Monitor";
        _toolTip.SetToolTip(_btnStartMonitor, "Stop the live session quality monitor");
    }

    private void StartPickerRefreshTimer()
    {
        // Returns if a timer already exists, so starting twice never creates a second timer or
        // attaches a duplicate Tick handler.
        if (_pickerRefreshTimer != null) return;

        // A Windows Forms timer ticks on the UI thread, so OnPickerRefreshTick can update controls
        // directly every 10 s.
        _pickerRefreshTimer = new System.Windows.Forms.Timer { Interval = 10_000 };
        _pickerRefreshTimer.Tick += OnPickerRefreshTick;
        _pickerRefreshTimer.Start();
    }

    private void StopPickerRefreshTimer()
    {
        // Returns at once when no timer exists. The handler is detached before Dispose and the
        // field is cleared, so StartPickerRefreshTimer can later create a fresh timer.
        if (_pickerRefreshTimer is null) return;
        _pickerRefreshTimer.Stop();
        _pickerRefreshTimer.Tick -= OnPickerRefreshTick;
        _pickerRefreshTimer.Dispose();
        _pickerRefreshTimer = null;
    }

    private void ApplyStoppedSessionState()
    {
        // Clearing _lastSessionState drops the snapshot left over from the stopped run.
        _lastSessionState = null;

        _dotSession.BackColor = Color.FromArgb(0x78, 0x78, 0x78);
        _dotSession.Invalidate();

        _lblSessionStatus.Text      = "Monitor stopped";
        _lblSessionStatus.ForeColor = AMuted;
        _lblSessionCurrent.Text     = "";
        _lblSessionCurrent.ForeColor = AText;
        _lblSessionAggregate.Text   = "";
        _lblSessionAggregate.ForeColor = AMuted;

        _btnStartMonitor.Text      = "Start Monitor";
        _btnCaptureReport.Enabled  = false;
        _toolTip.SetToolTip(_btnStartMonitor, "Start the live session quality monitor (polls every 2 s)");
        _toolTip.SetToolTip(_btnCaptureReport, "Start the monitor first to enable capture");

        // Reset picker to empty so cached selection doesn't hang on a stale entry.
        _selectedPickerKey  = null;
        // The flag is raised while the items are rebuilt, so the selection change caused by
        // SelectedIndex = 0 is ignored by the picker handler. The finally block lowers it again
        // even if a step throws.
        _suppressSelectionEvent = true;
        try
        {
            _cboTrackedSession.Items.Clear();
            _cboTrackedSession.Items.Add("No active RDP sessions");
            _cboTrackedSession.SelectedIndex = 0;
            _cboTrackedSession.Enabled = false;
        }
        finally
        {
            _suppressSelectionEvent = false;
        }
    }

    /// <summary>
    /// Monitor events can arrive on a worker thread. The handler re-posts itself to the UI thread,
    /// and only there stores the state and updates the controls.
    /// </summary>
    private void OnSessionStateChanged(object? sender, RdpSessionQualityState state)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => OnSessionStateChanged(sender, state));
            return;
        }

        _lastSessionState = state;
        ApplySessionQualityState(state);
    }

    private void ApplySessionQualityState(RdpSessionQualityState state)
    {
        // Warming and Amber share the same orange. Grey, OutgoingInfo and any unlisted level share
        // the same grey. The status text takes the dot's colour.
        Color dotColor = state.Level switch
        {
            QualityLevel.Grey       => Color.FromArgb(0x78, 0x78, 0x78),
            QualityLevel.Warming    => Color.FromArgb(0xFF, 0xA7, 0x26),
            QualityLevel.Green      => Color.FromArgb(0x83, 0xA8, 0x48),
            QualityLevel.Amber      => Color.FromArgb(0xFF, 0xA7, 0x26),
            QualityLevel.Red        => Color.FromArgb(0xEF, 0x53, 0x50),
            QualityLevel.OutgoingInfo => Color.FromArgb(0x78, 0x78, 0x78),
            _                       => Color.FromArgb(0x78, 0x78, 0x78)
        };

        _dotSession.BackColor = dotColor;
        _dotSession.Invalidate();

        _lblSessionStatus.Text      = state.StatusLabel;
        _lblSessionStatus.ForeColor = dotColor;

        _lblSessionCurrent.Text     = state.CurrentMetrics;
        _lblSessionCurrent.ForeColor = AText;

        _lblSessionAggregate.Text   = state.AggregateMetrics;
        _lblSessionAggregate.ForeColor = AMuted;

        // Capture is enabled only when a session exists, meaning the level is not Grey, and no
        // capture is running. OutgoingInfo counts as a session here.
        bool noSession = state.Level == QualityLevel.Grey;
        bool capturing = _monitor?.IsCapturing ?? false;
        _btnCaptureReport.Enabled = !noSession && !capturing;

        // The tooltip checks for no session first, then for a running capture, then falls back to
        // the default description. A running capture shows elapsed and target seconds, for example
        // 12/60s, and is updated on every state change.
        string tooltip = noSession
            ? "No active RDP session to capture"
            : capturing && _monitor != null
                ? $"Capture in progress: {_monitor.CaptureElapsedSeconds}/{_monitor.CaptureTargetSeconds}s"
                : "Capture session quality metrics over a fixed duration and produce an HTML report";
        _toolTip.SetToolTip(_btnCaptureReport, tooltip);
    }
}
