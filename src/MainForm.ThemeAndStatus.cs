/*
 * Runs the theme and status side of the main form: it builds the footer and the button factories,
 * wires every button to its handler, and re-colors the whole control tree for the light or dark
 * palette. ApplyTheme first paints the controls in the palette and then re-applies the cached
 * update result, UDP status and session state, so that colors driven by state survive a theme
 * switch. RefreshStatuses turns the detected component states into status labels and into which
 * buttons are enabled, then starts a two-pass UDP check. In that check a fast result is shown at
 * once and a background firewall result replaces it, but only if no newer refresh has started
 * since. The fields shared across these methods include _lastUdpStatus, _lastUpdateCheck,
 * _lastSessionState and the _udpRefreshGen counter.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalbeTec;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Draws a grid cell as a bordered button. The cell bounds are inset by 4 pixels on each side,
    /// so a 100x30 cell gives a 92x22 rectangle at offset (4,4). That rectangle is filled with the
    /// surface color, and then its outline and centered text are drawn in the given color.
    /// </summary>
    private void PaintGridButton(DataGridViewCellPaintingEventArgs e, string text, Color color)
    {
        // Only the background and the border come from the grid, so the cell's default content is
        // not drawn underneath the custom button.
        e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
        Rectangle rect = Rectangle.Inflate(e.CellBounds, -4, -4);
        using SolidBrush bg = new(ASurface);
        using Pen border = new(color);
        using SolidBrush fg = new(color);
        e.Graphics.FillRectangle(bg, rect);
        e.Graphics.DrawRectangle(border, rect);
        // Centers the text both horizontally and vertically inside the inset rectangle, not inside
        // the full cell.
        StringFormat fmt = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        e.Graphics.DrawString(text, _grid.Font, fg, rect, fmt);
        // Marks the event as handled so the grid skips its own content painting, which would
        // otherwise draw over this button.
        e.Handled = true;
    }

    /// <summary>
    /// Builds the footer as a fill-docked container. A wrapping flow panel sits on the left, and
    /// the version link is positioned by hand at the right edge. The SizeChanged handlers wired
    /// here keep both in place as the window and the button row resize.
    /// </summary>
    private Panel BuildFooter()
    {
        Panel container = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 0) };

        FlowLayoutPanel left = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = Padding.Empty
        };
        left.Controls.Add(_btnTheme);
        left.Controls.Add(_btnRefresh);
        // ApplyToControls looks for this tag to give the button the accent fill instead of the
        // surface styling. The tag has to be set before ApplyTheme runs.
        _btnContactSupport.Tag = "primary-action";
        left.Controls.Add(_btnContactSupport);
        left.Controls.Add(_infoContactSupport);
        left.Controls.Add(_btnOpenReports);
        _footerLeft = left;

        container.Controls.Add(left);
        container.Controls.Add(_lnkVersion);

        // Right-aligns the version link at x = container width − link width − 14, with a fixed y
        // of 12. For example, an 800 px container and a 120 px link give x = 666.
        container.SizeChanged += (_, _) =>
            _lnkVersion.Location = new Point(container.ClientSize.Width - _lnkVersion.Width - 14, 12);
        // Keeps _lblSupport 8 px past the current width of the left button row, so it follows the
        // row as buttons wrap or the row resizes.
        left.SizeChanged += (_, _) =>
            _lblSupport.Location = new Point(left.ClientSize.Width + 8, 12);
        // When the version link's own width changes, the footer width is recomputed.
        _lnkVersion.SizeChanged += (_, _) => RecomputeFooterWidth();

        return container;
    }

    /// <summary>
    /// Connects each action button to its handler, and connects each info button to a popover that
    /// shows a title, a description and a help link.
    /// </summary>
    private void WireEvents()
    {
        Load += (_, _) =>
        {
            // Sets the width from the measured caption plus 28 px of room. This is done on Load,
            // when the button's font is in place.
            _btnOpenReports.Width = TextRenderer.MeasureText("📁  Open Reports", _btnOpenReports.Font).Width + 28;
        };
        _lnkVersion.LinkClicked += OnVersionLinkClicked;
        _btnEnableUdp.Click += OnEnableUdpClick;
        _btnStartMonitor.Click += OnStartStopMonitor;
        _btnCaptureReport.Click += (_, _) => ShowCaptureModal();
        _btnBroker.Click += OnBrokerClick;
        _btnHostEventCheck.Click += OnHostEventCheckClick;
        _btnConnector.Click += OnConnectorClick;
        _btnLogs.Click += OnLogsClick;
        _btnNetMon.Click += OnNetMonClick;
        _btnCrossRefLogs.Click += OnCrossRefLogsClick;
        _btnTraceRoute.Click += OnTraceRouteClick;
        _btnRefresh.Click += (_, _) => RefreshAll();
        _btnTheme.Click += OnThemeToggle;
        _btnTrustCert.Click += OnTrustCertClick;
        _btnConnectorRepair.Click += OnConnectorRepairClick;
        _btnOpenReports.Click += (_, _) =>
        {
            // The reports folder lives under the current user's Desktop. CreateDirectory does
            // nothing if the folder already exists, and it makes sure the shell open below has a
            // real folder to show.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "FenleLio Reports", "reports");
            Directory.CreateDirectory(folder);
            // UseShellExecute lets the shell open the folder path in a file window instead of
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        };
        // Clicks on grid cell content go to OnGridCellClick.
        _grid.CellContentClick += OnGridCellClick;
        _infoBroker.Click += (_, _) => ShowInfoPopover(_infoBroker,
            "Broker Reachability",
            "Tests TCP/HTTPS connectivity from this machine to FenleLio broker endpoints.",
            "https://help.example/articles/reachability-diagnostic-scripts/");
        _infoConnector.Click += (_, _) => ShowInfoPopover(_infoConnector,
            "Connector Reachability",
            "Tests connectivity from this machine to FenleLio connector relay endpoints.",
            "https://help.example/articles/reachability-diagnostic-scripts/");
        _infoNetMon.Click += (_, _) => ShowInfoPopover(_infoNetMon,
            "Network Monitor",
            "Monitors RDP session quality and logs disconnect events in real-time.",
            "https://help.example/articles/troubleshoot-rdp-disconnects/");
        _infoLogs.Click += (_, _) => ShowInfoPopover(_infoLogs,
            "Read Logs",
            "Reads and formats FenleLio component log files into an HTML report.",
            "https://help.example/articles/read-and-interpret-logs/");
        _infoHostEventCheck.Click += (_, _) => ShowInfoPopover(_infoHostEventCheck,
            "Host Event Check",
            "Read-only inspection of the local Windows host's Security, TerminalServices, and TLS/NLA event logs. Surfaces failed and successful logons, RDP session activity, and TLS handshake failures relevant to FenleLio auth troubleshooting. Captures a posture snapshot (hotfixes, RDP listener config, NLA/CredSSP policy, RDS services) and flags known-bad configurations like the KB5074109 token broker regression. Requires admin for the Security log portion; other sources work unprivileged.",
            "https://help.example/articles/read-and-interpret-logs/");
        _infoCrossRefLogs.Click += (_, _) => ShowInfoPopover(_infoCrossRefLogs,
            "Cross-Reference Logs",
            "Loads selected FenleLio Sentry, Secure Connect, and Windows Connector logs across a chosen time window, then correlates events to surface session pairings, failure cascades, reconnect storms, and known issue signatures across components. Output is an HTML report with three tabs (Cross-Reference, Host Errors, Client Errors) and auto-categorized patterns such as authentication failures, client internet outages, and network instability.",
            "https://help.example/articles/toolkit/");
        _infoTraceRoute.Click += (_, _) => ShowInfoPopover(_infoTraceRoute,
            "Trace Route",
            "Traces the ICMP path to the FenleLio broker, the latest relay IP from the Connector logs, and the default gateway. Each hop is probed three times for min/avg/max round-trip time, with reverse DNS resolution. Hops shown as '* * *' didn't respond to TTL-expired probes, which is common for firewalled boundaries. Auto-fires when Broker Reachability or Connector Reachability detects a failure.",
            "https://help.example/articles/windows-toolkit/");
        _infoTrustCert.Click += (_, _) => ShowInfoPopover(_infoTrustCert,
            "Trust FenleLio RDP Signing Cert",
            "Adds the FenleLio certificate thumbprint to Windows policy, suppressing 'Unverified Publisher' warnings. When already trusted, clicking the button removes the trust.",
            "https://help.example/articles/suppress-unverified-publisher-warnings/");
        _infoConnectorRepair.Click += (_, _) => ShowInfoPopover(_infoConnectorRepair,
            "Fix Connector Install Issues",
            "Cleans up the per-user ClickOnce cache and FenleLio Connector residue to resolve failed Connector installations. Runs the cleanup procedure documented in the linked KB article. Other ClickOnce applications are preserved. A console window opens showing progress; press any key to close it when finished.",
            "https://help.example/articles/resolving-connector-installation-issues/");
        _infoEnableUdp.Click += (_, _) => ShowInfoPopover(_infoEnableUdp,
            "Enable UDP Transport",
            "Applies local fixes to enable RDP UDP transport: clears fClientDisableUDP keys, clears the host SelectTransport policy, and adds an inbound UDP 3389 firewall rule. When UDP is already fully enabled, clicking the button reverts to TCP-only (re-disables fClientDisableUDP, sets SelectTransport=1, disables the firewall rule). Changes require administrator privileges and are audited to %TEMP%\\ZalbeTec\\udp-policy-changes.log.",
            "https://help.example/articles/rdp-over-udp/");
        _btnContactSupport.Click += OnContactSupportClick;
        // Unlike the other info buttons, this popover is given null in place of a help link.
        _infoContactSupport.Click += (_, _) => ShowInfoPopover(_infoContactSupport,
            "Contact Support",
            "Lets you select reports to send to FenleLio support, packages them into a ZIP, then opens a new email draft addressed to helpfiles@support.example with the ZIP attached. No data is uploaded automatically.",
            null);
    }

    /// <summary>
    /// Creates a standard action button with a fixed size of 155x28. AutoSize is off, so a long
    /// caption cannot widen it. Colors are not set here; ApplyToControls assigns them.
    /// </summary>
    private static TkButton MakeButton(string text) => new()
    {
        Text = text,
        AutoSize = false,
        Size = new Size(155, 28),
        Padding = new Padding(6, 2, 6, 2),
        Margin = new Padding(0, 0, 8, 4),
        FlatStyle = FlatStyle.Flat
    };

    /// <summary>
    /// The "info-btn" tag is what ApplyToControls checks to give these buttons the success-colored
    /// glyph. TabStop false keeps them out of the keyboard tab order.
    /// </summary>
    private static Button MakeInfoButton() => new()
    {
        Text = "ⓘ",
        AutoSize = false,
        Size = new Size(28, 28),
        Padding = Padding.Empty,
        Margin = new Padding(0, 0, 8, 0),
        FlatStyle = FlatStyle.Flat,
        TabStop = false,
        Tag = "info-btn"
    };

    /// <summary>
    /// Creates a 28x28 button with a smaller right margin than MakeButton. Its text defaults to
    /// empty.
    /// </summary>
    private static TkButton MakeSquareButton(string text = "") => new()
    {
        Text = text,
        AutoSize = false,
        Size = new Size(28, 28),
        Padding = Padding.Empty,
        Margin = new Padding(0, 0, 4, 4),
        FlatStyle = FlatStyle.Flat
    };

    /// <summary>
    /// Wraps an action button and its info button in a panel that does not wrap. This keeps the
    /// info button on the same row as its button, even when the parent layout wraps.
    /// </summary>
    private static FlowLayoutPanel MakePair(Button mainBtn, Button infoBtn)
    {
        FlowLayoutPanel pair = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 4),
            Padding = Padding.Empty
        };
        pair.Controls.Add(mainBtn);
        pair.Controls.Add(infoBtn);
        return pair;
    }

    /// <summary>
    /// The order matters here. Form colors come first, then the recursive control pass, then the
    /// grid, then section labels. After that come the state-driven colors, which the recursive pass
    /// either skipped or left in the old theme.
    /// </summary>
    private void ApplyTheme()
    {
        BackColor = ABg;
        ForeColor = AText;
        ApplyToControls(Controls);
        StyleGrid();
        // The Label case in ApplyToControls has just given these labels the text color. This
        // second pass overrides that with the accent color, so it must run after ApplyToControls.
        foreach (Control c in AllControls(Controls))
            if (c.Tag is string tag && tag == "section-label")
                c.ForeColor = AAccent;

        // Re-apply version link color for the current theme.
        if (_lastUpdateCheck is not null)
            ApplyUpdateResult(_lastUpdateCheck);
        else
        {
            // With no update result yet, all four link-state colors are set to muted, so the link
            // looks the same whether it is hovered, visited or disabled.
            _lnkVersion.LinkColor = AMuted;
            _lnkVersion.ActiveLinkColor = AMuted;
            _lnkVersion.VisitedLinkColor = AMuted;
            _lnkVersion.DisabledLinkColor = AMuted;
        }

        RefreshCertState();
        // A null value means no UDP detection has run yet, so there is nothing to re-render.
        if (_lastUdpStatus is not null)
            ApplyUdpTransportStatus(_lastUdpStatus);
        // A null monitor counts as not running because of the "?? false". The live session state
        // is shown only when the monitor is running and a state has been cached; otherwise the
        // stopped state is drawn.
        if ((_monitor?.IsRunning ?? false) && _lastSessionState is not null)
            ApplySessionQualityState(_lastSessionState);
        else
            ApplyStoppedSessionState();
    }

    /// <summary>
    /// Walks the control tree depth-first and lazily, yielding each parent before its children. The
    /// recursion goes as deep as the controls are nested.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control.ControlCollection controls)
    {
        foreach (Control c in controls)
        {
            yield return c;
            if (c.HasChildren)
                foreach (Control child in AllControls(c.Controls))
                    yield return child;
        }
    }

    /// <summary>
    /// Applies palette colors to each control by type, then recurses into its children.
    /// </summary>
    private void ApplyToControls(Control.ControlCollection controls)
    {
        foreach (Control c in controls)
        {
            // The status dots are skipped because their BackColor carries the status color set by
            // the status methods. Recoloring them here would erase it.
            if (c == _dotSentry || c == _dotSecureConnect || c == _dotConnector || c == _dotUdp) continue;
            // The grid is skipped because StyleGrid handles it. Since "continue" also skips the
            // recursion step below, the grid's child controls are not visited.
            if (c is DataGridView) continue;

            switch (c)
            {
                case Button btn:
                    if (btn.Tag is string t && t == "primary-action")
                    {
                        btn.BackColor = DkAccent;
                        btn.ForeColor = Color.White;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderColor = DkAccent;
                        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(52, 86, 163);
                        btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(38, 65, 143);
                    }
                    else
                    {
                        btn.BackColor = ASurface;
                        bool isInfoButton = btn.Tag is string tag && tag == "info-btn";
                        // Info buttons get the success color. Other buttons use white text in dark
                        // mode and LtText in light mode.
                        btn.ForeColor = isInfoButton ? ASuccess : ThemeSettings.IsDark ? Color.White : LtText;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderColor = ABorder;
                        btn.FlatAppearance.MouseOverBackColor = ThemeSettings.IsDark
                            ? Color.FromArgb(50, 65, 100) : Color.FromArgb(220, 230, 245);
                        btn.FlatAppearance.MouseDownBackColor = ThemeSettings.IsDark
                            ? Color.FromArgb(35, 50, 85) : Color.FromArgb(190, 210, 235);
                    }
                    break;
                // This case must come before the Label case, because LinkLabel derives from Label
                // and would otherwise be caught by that case.
                case LinkLabel link:
                    if (link == _lnkVersion || link == _lnkSentryName || link == _lnkSecureConnectName || link == _lnkConnectorName)
                    {
                        // Color is driven by the label's text (update result or
                        // installed/not/unknown state) — don't reset it on theme change.
                        link.BackColor = Color.Transparent;
                        break;
                    }
                    // All other links get a transparent background, and both their normal and
                    // active colors are set to the accent.
                    link.BackColor = Color.Transparent;
                    link.LinkColor = AAccent;
                    link.ActiveLinkColor = AAccent;
                    break;
                case GroupBox gb:
                    gb.BackColor = ABg;
                    gb.ForeColor = AText;
                    break;
                case PictureBox pb:
                    pb.BackColor = Color.Transparent;
                    break;
                case Label lbl:
                    lbl.BackColor = Color.Transparent;
                    lbl.ForeColor = AText;
                    break;
                // Panels and other containers get the page background and text color. Their
                // children are then styled by the recursion below.
                default:
                    c.BackColor = ABg;
                    c.ForeColor = AText;
                    break;
            }
            // Recursion happens after the parent is styled, for every control type except the
            // skipped dots and the grid.
            if (c.HasChildren)
                ApplyToControls(c.Controls);
        }
    }

    /// <summary>
    /// Replaces the grid's cell styles with fresh objects each time. Selected cells use white on
    /// the accent color in both themes, and headers use bold accent text.
    /// </summary>
    private void StyleGrid()
    {
        _grid.BackgroundColor = ABg;
        _grid.GridColor = AAccent;
        _grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = ASurface,
            ForeColor = AText,
            SelectionBackColor = AAccent,
            SelectionForeColor = Color.White
        };
        _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = ABg,
            ForeColor = AText,
            SelectionBackColor = AAccent,
            SelectionForeColor = Color.White
        };
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = ASurface,
            ForeColor = AAccent,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        // Forces the grid to repaint with the new styles.
        _grid.Invalidate();
    }

    /// <summary>
    /// Toggles the setting first, so that IsDark already reflects the new theme when the icon,
    /// tooltip and palette are chosen. The button shows the icon of the mode it will switch to.
    /// </summary>
    private void OnThemeToggle(object? sender, EventArgs e)
    {
        ThemeSettings.Toggle();
        _btnTheme.Text = ThemeSettings.IsDark ? "☀" : "🌙";
        _toolTip.SetToolTip(_btnTheme, ThemeSettings.IsDark ? "Switch to light mode" : "Switch to dark mode");
        ApplyTheme();
        UpdateTitleBar();
        // The dots were skipped by ApplyToControls, so they are invalidated here to make them
        // repaint.
        _dotSentry.Invalidate();
        _dotSecureConnect.Invalidate();
        _dotConnector.Invalidate();
        _dotUdp.Invalidate();
        // The component name links keep their colors during ApplyToControls. They are recomputed
        // here from the current status text.
        UpdateComponentNameLink(_lnkSentryName, _lblSentryStatus.Text);
        UpdateComponentNameLink(_lnkSecureConnectName, _lblSecureConnectStatus.Text);
        UpdateComponentNameLink(_lnkConnectorName, _lblConnectorStatus.Text);
    }

    private void RefreshAll()
    {
        RefreshStatuses();
        RefreshReports();
        RefreshCertState();
    }

    /// <summary>
    /// Runs component detection synchronously, then updates the status rows, enables buttons
    /// according to what is installed, and hands the same status objects to the UDP refresh so they
    /// are not detected again.
    /// </summary>
    private void RefreshStatuses()
    {
        ComponentStatus sentry = ComponentDetector.DetectSentry();
        ComponentStatus secure = ComponentDetector.DetectSecureConnect();
        ComponentStatus connector = ComponentDetector.DetectConnector();

        ApplyStatus(_dotSentry, _lblSentryStatus, sentry);
        ApplyStatus(_dotSecureConnect, _lblSecureConnectStatus, secure);
        ApplyConnectorStatus(_dotConnector, _lblConnectorStatus, connector);
        UpdateComponentNameLink(_lnkSentryName, _lblSentryStatus.Text);
        UpdateComponentNameLink(_lnkSecureConnectName, _lblSecureConnectStatus.Text);
        UpdateComponentNameLink(_lnkConnectorName, _lblConnectorStatus.Text);

        // Any state other than NotInstalled counts as present, so a stopped service also enables
        // these buttons. For example, if only the first component is ServiceStopped, Broker, Logs
        // and Cross-Ref are enabled and Connector is disabled.
        bool brokerApps = sentry.State != InstallState.NotInstalled || secure.State != InstallState.NotInstalled;
        bool anyApp = brokerApps || connector.State != InstallState.NotInstalled;
        _btnBroker.Enabled = brokerApps;
        _btnHostEventCheck.Enabled = true;
        _btnConnector.Enabled = connector.State != InstallState.NotInstalled;
        _btnLogs.Enabled = anyApp;
        _btnCrossRefLogs.Enabled = anyApp;
        // Repair is enabled only when the process is not elevated. When it is elevated, the
        // tooltip explains why the button is disabled.
        _btnConnectorRepair.Enabled = !Program.IsElevated;
        if (Program.IsElevated)
            _toolTip.SetToolTip(_btnConnectorRepair,
                "Re-run the toolkit as your normal user, not as Administrator, for this operation.");

        RefreshUdpTransport(sentry, secure, connector);
    }

    /// <summary>
    /// Chooses the bulb color, caption and text color from the install state; any state other than
    /// Running or ServiceStopped is shown as "Not installed". For an installed connector, it then
    /// appends the scope and version. For example, Running with PerMachine and version 1.2 gives
    /// "Running  (Per-machine, v1.2)".
    /// </summary>
    private void ApplyConnectorStatus(Panel dot, Label lbl, ComponentStatus status)
    {
        (Color bulb, string label, Color lblFg) = status.State switch
        {
            InstallState.Running => (Color.FromArgb(76, 175, 80), "Running", Color.FromArgb(76, 175, 80)),
            InstallState.ServiceStopped => (Color.FromArgb(255, 167, 38), "Installed (not running)", Color.FromArgb(255, 167, 38)),
            _ => (Color.FromArgb(117, 117, 117), "Not installed", ColorTranslator.FromHtml("#9aa0a6"))
        };
        if (status.State != InstallState.NotInstalled)
        {
            string scope = status.Scope switch
            {
                ConnectorScope.PerUser => "Per-user",
                ConnectorScope.PerMachine => "Per-machine",
                ConnectorScope.Both => "Per-user + Per-machine",
                _ => ""
            };
            string ver = string.IsNullOrEmpty(status.Version) ? "" : ", v" + status.Version;
            // The version is added only together with a known scope. If the scope is unrecognized,
            // the caption gets no suffix at all.
            if (!string.IsNullOrEmpty(scope))
                label += $"  ({scope}{ver})";

            // When both scopes are present, the bulb and text use the stopped-state warning color,
            // even if the connector is running.
            if (status.Scope == ConnectorScope.Both)
            {
                bulb = Color.FromArgb(255, 167, 38);
                lblFg = Color.FromArgb(255, 167, 38);
            }
        }

        dot.BackColor = bulb;
        dot.Invalidate();
        lbl.Text = label;
        lbl.ForeColor = lblFg;
    }

    /// <summary>
    /// Shows a fast UDP result right away. When at least one of the first two components is
    /// installed, it then runs the firewall check in the background; the connector on its own does
    /// not trigger that check.
    /// </summary>
    private void RefreshUdpTransport(ComponentStatus sentry, ComponentStatus secure, ComponentStatus connector)
    {
        bool anyAppInstalled = sentry.State != InstallState.NotInstalled || secure.State != InstallState.NotInstalled;

        // Fast pass without the firewall check.
        UdpTransportStatus fast = ComponentDetector.DetectUdpTransportFast(sentry, secure, connector);
        ApplyUdpTransportStatus(fast);

        if (!anyAppInstalled)
        {
            // No app installed — don't fire off the firewall check.
            return;
        }

        // Slow pass: firewall check in background. UI updates only if still on the latest generation.
        int gen = ++_udpRefreshGen;
        Task.Run(() => ComponentDetector.CheckUdpFirewallRule())
            .ContinueWith(t =>
            {
                // A faulted check leaves the fast result on screen. Returning early also avoids
                // reading t.Result, which would rethrow the exception.
                if (t.IsFaulted || gen != _udpRefreshGen) return;
                // The continuation runs off the UI thread, so the UI update is marshaled back onto
                // it with BeginInvoke.
                BeginInvoke(() =>
                {
                    UdpTransportStatus full = ComponentDetector.DetectUdpTransportWithFirewall(
                        sentry, secure, connector, t.Result);
                    ApplyUdpTransportStatus(full);
                });
            });
    }

    private void ApplyUdpTransportStatus(UdpTransportStatus status)
    {
        // Caches the status so that ApplyTheme can re-render it after a theme switch.
        _lastUdpStatus = status;
        _dotUdp.BackColor = status.BulbColor;
        _dotUdp.Invalidate();
        _lblUdpStatus.Text = status.StatusLabel;
        _lblUdpStatus.ForeColor = status.BulbColor;

        // The tooltip lines are joined with CRLF, and the same tip is attached to both the dot and
        // the label.
        string tip = string.Join("\r\n", status.TooltipLines);
        _udpToolTip.SetToolTip(_dotUdp, tip);
        _udpToolTip.SetToolTip(_lblUdpStatus, tip);

        bool anyFixable = status.FixClientHKLM || status.FixClientHKCU || status.FixHostTransport || status.FixHostFirewall;
        if (status.IsFullyReady)
        {
            _btnEnableUdp.Text = "UDP Transport Enabled ✓";
            _btnEnableUdp.ForeColor = ASuccess;
        }
        else
        {
            _btnEnableUdp.Text = "Enable UDP Transport";
            _btnEnableUdp.ForeColor = AText;
        }
        _udpToolTip.SetToolTip(_btnEnableUdp, BuildEnableUdpButtonTooltip(status, anyFixable));
    }

    /// <summary>
    /// A fully ready status takes precedence over the fix flags. Otherwise the pending fixes are
    /// listed in a fixed order. For example, with only FixClientHKCU and FixHostFirewall set, the
    /// tip shows "Pending fixes:" followed by those two bullets.
    /// </summary>
    private static string BuildEnableUdpButtonTooltip(UdpTransportStatus s, bool anyFixable)
    {
        if (s.IsFullyReady)
            return "UDP transport is fully enabled. Click to revert to TCP-only (re-disables fClientDisableUDP, sets SelectTransport=1, disables firewall rule).";
        if (anyFixable)
        {
            List<string> pending = new();
            if (s.FixClientHKLM) pending.Add("Set HKLM\\...\\Client\\fClientDisableUDP to 0");
            if (s.FixClientHKCU) pending.Add("Set HKCU\\...\\Terminal Server Client\\fClientDisableUDP to 0");
            if (s.FixHostTransport) pending.Add("Set HKLM\\...\\Terminal Services\\SelectTransport to 0");
            if (s.FixHostFirewall) pending.Add("Create inbound UDP 3389 allow firewall rule");
            return "Pending fixes:\r\n  • " + string.Join("\r\n  • ", pending);
        }
        return "No locally fixable UDP issues detected.";
    }

}
