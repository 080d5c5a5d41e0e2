/*
 * Builds two modal dialogs that collect a time window, plus a set of log files for the second one,
 * and then launch a .ps1 script through ScriptRunner.RunElevated. When the script's process exits,
 * the reports are refreshed. Each dialog keeps its choice in a local selectedHours that the
 * radio-button and text-box handlers write, and its Run handler reads the last valid value.
 * DiscoverLogs fills the cross-reference list from fixed install paths and per-user folders before
 * that dialog is shown, and Browse can add more files. A declined elevation surfaces as a
 * Win32Exception and becomes an information message.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace ZalbeTec;

public sealed partial class MainForm : Form
{
    // ══ HOST EVENT CHECK MODAL ══════════════════════════════════════════════════

    private void ShowHostEventCheckModal()
    {
        // Fixed-size dialog centred on MainForm with no taskbar entry. It is shown with
        // ShowDialog(this) at the end of the method, so the method blocks until the dialog closes.
        var dlg = new Form
        {
            Text            = "Host Event Check",
            Size            = new Size(400, 320),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            BackColor       = DkSurface,
            ForeColor       = DkText,
        };

        // Three rows: the description sized to its content, the time-window group taking all
        // remaining height, and a 44-pixel button strip.
        var layout = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            RowCount    = 3,
            ColumnCount = 1,
            Padding     = new Padding(16)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

        var lblDesc = new Label
        {
            Text      = "Inspects the local Windows host's Security, TerminalServices, and TLS/NLA event logs for RDP authentication failures, session activity, and configuration issues relevant to FenleLio.",
            Dock      = DockStyle.Fill,
            AutoSize  = false,
            Height    = 52,
            ForeColor = DkText,
            BackColor = Color.Transparent,
            Margin    = new Padding(0, 0, 0, 8)
        };

        var gbTime = new GroupBox
        {
            Text      = "Time Window",
            Dock      = DockStyle.Fill,
            ForeColor = DkText,
            BackColor = Color.Transparent,
            Margin    = new Padding(0, 0, 0, 8)
        };

        var rbPanel = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoScroll    = false,
            Padding       = new Padding(6, 2, 6, 4)
        };

        // Shared state for the handlers below and the value passed to the script. It starts at 24
        // to match the preset checked at startup. Presets overwrite it when checked, while the
        // custom box overwrites it only with a positive integer. So after picking "48 hours" and
        // then typing "abc" as custom, 48 is still used.
        int selectedHours = 24;
        (string Label, int Hours)[] timeOptions =
        [
            ("1 hour", 1),
            ("6 hours", 6),
            ("24 hours (default)", 24),
            ("48 hours", 48),
            ("7 days", 168)
        ];

        // Disabled until "Custom:" is chosen. The "72" already in the box is the value applied at
        // that moment if the user types nothing.
        var txtCustomHours = new TextBox
        {
            Text      = "72",
            Width     = 52,
            Enabled   = false,
            BackColor = Color.FromArgb(40, 50, 75),
            ForeColor = DkText
        };

        var rbCustom = new RadioButton
        {
            Text      = "Custom:",
            AutoSize  = true,
            ForeColor = DkText,
            BackColor = Color.Transparent
        };

        // Each iteration gets its own capturedHrs, so every handler closes over its own preset
        // value rather than the last one in the array.
        foreach (var (label, capturedHrs) in timeOptions)
        {
            var rb = new RadioButton
            {
                Text      = label,
                AutoSize  = true,
                Checked   = capturedHrs == 24,
                ForeColor = DkText,
                BackColor = Color.Transparent,
                Tag       = capturedHrs
            };
            // Acts only when this button becomes checked. The unchecked event from the previous
            // preset does nothing, so selectedHours is written once per switch.
            rb.CheckedChanged += (_, _) =>
            {
                if (rb.Checked)
                {
                    selectedHours = capturedHrs;
                    txtCustomHours.Enabled = false;
                    // The custom button sits in a nested panel, so checking a preset does not
                    // clear it automatically; this clears it by hand. rbCustom's own handler then
                    // disables the hours box.
                    if (rbCustom.Checked) rbCustom.Checked = false;
                }
            };
            rbPanel.Controls.Add(rb);
        }

        rbCustom.CheckedChanged += (_, _) =>
        {
            txtCustomHours.Enabled = rbCustom.Checked;
            // OfType<RadioButton> over rbPanel yields only the presets, because rbCustom is inside
            // customPanel. Unchecking them fires their handlers, which ignore the unchecked state.
            if (rbCustom.Checked)
                foreach (var preset in rbPanel.Controls.OfType<RadioButton>()) preset.Checked = false; // Custom sits in its own panel
            // Applies the box's current text when switching to custom, so the untouched default
            // sets selectedHours to 72. Zero, negative or non-numeric text keeps the previous
            // value.
            if (rbCustom.Checked && int.TryParse(txtCustomHours.Text, out int h) && h > 0)
                selectedHours = h;
        };
        // Keeps selectedHours in step while the user types, but only while custom is chosen, since
        // the box holds the value only in that mode.
        txtCustomHours.TextChanged += (_, _) =>
        {
            if (rbCustom.Checked && int.TryParse(txtCustomHours.Text, out int h) && h > 0)
                selectedHours = h;
        };

        var customPanel = new FlowLayoutPanel
        {
            AutoSize      = true,
            AutoSizeMode  = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents  = false,
            Padding       = System.Windows.Forms.Padding.Empty,
            Margin        = new Padding(0, 2, 0, 0),
            BackColor     = Color.Transparent
        };
        customPanel.Controls.Add(rbCustom);
        customPanel.Controls.Add(txtCustomHours);
        rbPanel.Controls.Add(customPanel);

        gbTime.Controls.Add(rbPanel);

        // A right-to-left flow places the first control added at the right edge, so Cancel ends up
        // rightmost with Run to its left.
        var btnPanel = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents  = false,
            Padding       = System.Windows.Forms.Padding.Empty
        };
        var btnCancel = new Button();
        var btnRun = new Button();
        btnCancel.Text       = "Cancel";
        btnCancel.AutoSize   = true;
        btnCancel.Padding    = new Padding(12, 4, 12, 4);
        btnCancel.Margin     = new Padding(0, 4, 0, 4);
        btnCancel.FlatStyle  = FlatStyle.Flat;
        btnCancel.BackColor  = DkSurface;
        btnCancel.ForeColor  = DkText;
        btnCancel.FlatAppearance.BorderColor = DkBorder;

        btnRun.Text          = "Run";
        btnRun.AutoSize      = true;
        btnRun.Padding       = new Padding(12, 4, 12, 4);
        btnRun.Margin        = new Padding(8, 4, 0, 4);
        btnRun.FlatStyle     = FlatStyle.Flat;
        btnRun.BackColor     = DkAccent;
        btnRun.ForeColor     = Color.White;
        btnRun.FlatAppearance.BorderColor      = DkAccent;
        btnRun.FlatAppearance.MouseOverBackColor = Color.FromArgb(52, 86, 163);
        btnRun.FlatAppearance.MouseDownBackColor = Color.FromArgb(38, 65, 143);

        btnCancel.Click += (_, _) => dlg.Close();
        btnRun.Click    += (_, _) =>
        {
            // The dialog is closed before the elevation prompt appears. selectedHours is still
            // read afterwards from the closure.
            dlg.Close();
            try
            {
                // Passes the chosen window as an argument, for example "-HoursBack 168" for the
                // 7-day preset. RunElevated can return null, and then no refresh is wired up.
                var hostProc = ScriptRunner.RunElevated(
                    "Test-FenleLioHostEventCheck.ps1",
                    $"-HoursBack {selectedHours}");
                if (hostProc != null)
                {
                    // Exited is raised only when EnableRaisingEvents is set, and it fires off the
                    // UI thread. BeginInvoke moves RefreshReports onto MainForm's UI thread.
                    hostProc.EnableRaisingEvents = true;
                    hostProc.Exited += (_, _) => BeginInvoke(RefreshReports);
                }
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Reached only for the native error code named in the filter, which this message
                // treats as a declined elevation prompt. Any other exception propagates out of the
                // click handler.
                MessageBox.Show(
                    "Host Event Check requires administrator privileges. The diagnostic was cancelled.",
                    "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };

        btnPanel.Controls.Add(btnCancel);
        btnPanel.Controls.Add(btnRun);

        layout.Controls.Add(lblDesc, 0, 0);
        layout.Controls.Add(gbTime,  0, 1);
        layout.Controls.Add(btnPanel, 0, 2);
        dlg.Controls.Add(layout);
        dlg.ShowDialog(this);
    }

    // ══ CROSS-REFERENCE LOGS MODAL ══════════════════════════════════════════════

    private void ShowCrossRefLogsModal()
    {
        // Same styling as the host dialog, but larger so the file list has room.
        var dlg = new Form
        {
            Text            = "Cross-Reference Logs",
            Size            = new Size(520, 520),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            BackColor       = DkSurface,
            ForeColor       = DkText,
        };

        // Five rows: the description, the select-all/none strip, the file list filling the spare
        // height, the time window, and the button strip.
        var layout = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            RowCount    = 5,
            ColumnCount = 1,
            Padding     = new Padding(16)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

        var lblDesc = new Label
        {
            Text      = "Select the log files to correlate and the time window to analyze. Sentry, Secure Connect, and Connector logs are auto-discovered.",
            Dock      = DockStyle.Fill,
            AutoSize  = false,
            Height    = 38,
            ForeColor = DkText,
            BackColor = Color.Transparent,
            Margin    = new Padding(0, 0, 0, 6)
        };

        var btnBrowse = new Button();
        var btnSelectAll = new Button();
        var btnSelectNone = new Button();
        btnBrowse.Text      = "Browse…";
        btnBrowse.AutoSize  = true;
        btnBrowse.Padding   = new Padding(12, 4, 12, 4);
        btnBrowse.Margin    = new Padding(8, 4, 0, 4);
        btnBrowse.FlatStyle = FlatStyle.Flat;
        btnBrowse.BackColor = DkSurface;
        btnBrowse.ForeColor = DkText;
        btnBrowse.FlatAppearance.BorderColor = DkBorder;

        btnSelectAll.Text       = "Select All";
        btnSelectAll.AutoSize   = true;
        btnSelectAll.Padding    = new Padding(6, 1, 6, 1);
        btnSelectAll.Margin     = new Padding(0, 0, 6, 0);
        btnSelectAll.FlatStyle  = FlatStyle.Flat;
        btnSelectAll.BackColor  = DkSurface;
        btnSelectAll.ForeColor  = DkText;

        btnSelectNone.Text       = "Select None";
        btnSelectNone.AutoSize   = true;
        btnSelectNone.Padding    = new Padding(6, 1, 6, 1);
        btnSelectNone.Margin     = Padding.Empty;
        btnSelectNone.FlatStyle  = FlatStyle.Flat;
        btnSelectNone.BackColor  = DkSurface;
        btnSelectNone.ForeColor  = DkText;

        btnSelectAll.FlatAppearance.BorderColor  = DkBorder;
        btnSelectNone.FlatAppearance.BorderColor = DkBorder;

        var selectButtonsPanel = new FlowLayoutPanel
        {
            AutoSize      = true,
            AutoSizeMode  = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents  = false,
            Padding       = System.Windows.Forms.Padding.Empty,
            Margin        = new Padding(0, 0, 0, 2),
            BackColor     = Color.Transparent
        };
        selectButtonsPanel.Controls.Add(btnSelectAll);
        selectButtonsPanel.Controls.Add(btnSelectNone);

        // Holds only LogFileItem entries, since every add in this file uses that type. The Run
        // handler relies on this when it casts CheckedItems. CheckOnClick toggles an item with a
        // single click.
        var clb = new CheckedListBox
        {
            Dock           = DockStyle.Fill,
            CheckOnClick   = true,
            BackColor      = Color.FromArgb(20, 30, 55),
            ForeColor      = DkText,
            BorderStyle    = BorderStyle.FixedSingle,
            Margin         = new Padding(0, 0, 0, 6)
        };
        // The list is filled before the ItemCheck handler is attached. Run's initial state is
        // therefore set by the explicit UpdateRunState call just before the dialog is shown.
        DiscoverLogs(clb);
        // These handlers are subscribed before the UpdateRunState handlers further down. Click
        // handlers run in subscription order, so the count is read only after every item has been
        // set.
        btnSelectAll.Click  += (_, _) => { for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, true); }; 
        btnSelectNone.Click += (_, _) => { for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, false); };

        var gbTime = new GroupBox
        {
            Text      = "Time Window",
            Dock      = DockStyle.Fill,
            ForeColor = DkText,
            BackColor = Color.Transparent,
            Height    = 42,
            Margin    = new Padding(0, 0, 0, 6)
        };

        var rbPanel = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents  = false,
            Padding       = new Padding(4, 2, 4, 2)
        };

        // Defaults to 6 to match the preset checked at startup. It follows the same update rules
        // as the host dialog: a custom value is kept only if it is a positive integer.
        int selectedHours = 6;
        (string Label, int Hours)[] timeOptions =
        [
            ("1 hour",  1),
            ("6 hours (default)", 6),
            ("24 hours", 24),
            ("7 days",  168)
        ];

        var txtCustomHours = new TextBox
        {
            Text      = "72",
            Width     = 52,
            Enabled   = false,
            BackColor = Color.FromArgb(40, 50, 75),
            ForeColor = DkText
        };

        var rbCustom = new RadioButton
        {
            Text     = "Custom:",
            AutoSize = true,
            ForeColor = DkText,
            BackColor = Color.Transparent
        };

        foreach (var (label, capturedHrs) in timeOptions)
        {
            var rb = new RadioButton
            {
                Text      = label,
                AutoSize  = true,
                Checked   = capturedHrs == 6,
                ForeColor = DkText,
                BackColor = Color.Transparent
            };
            // Same pattern as the host dialog: only the newly checked preset writes its hours and
            // disables the custom box.
            rb.CheckedChanged += (_, _) =>
            {
                if (rb.Checked)
                {
                    selectedHours = capturedHrs;
                    txtCustomHours.Enabled = false;
                    if (rbCustom.Checked) rbCustom.Checked = false;
                }
            };
            rbPanel.Controls.Add(rb);
        }

        // Here the custom button shares rbPanel with the presets, so the radio group itself
        // unchecks the others. This handler only toggles the hours box and applies a valid custom
        // value.
        rbCustom.CheckedChanged += (_, _) =>
        {
            txtCustomHours.Enabled = rbCustom.Checked;
            if (rbCustom.Checked && int.TryParse(txtCustomHours.Text, out int h) && h > 0)
                selectedHours = h;
        };
        txtCustomHours.TextChanged += (_, _) =>
        {
            if (rbCustom.Checked && int.TryParse(txtCustomHours.Text, out int h) && h > 0)
                selectedHours = h;
        };

        // Added after the presets so the row reads left to right: the presets, then "Custom:",
        // then the hours box.
        rbPanel.Controls.Add(rbCustom);
        rbPanel.Controls.Add(txtCustomHours);
        gbTime.Controls.Add(rbPanel);

        var btnPanel = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents  = false,
            Padding       = System.Windows.Forms.Padding.Empty
        };
        var btnCancel = new Button();
        var btnRun = new Button();
        btnCancel.Text       = "Cancel";
        btnCancel.AutoSize   = true;
        btnCancel.Padding    = new Padding(12, 4, 12, 4);
        btnCancel.Margin     = new Padding(0, 4, 0, 4);
        btnCancel.FlatStyle  = FlatStyle.Flat;
        btnCancel.BackColor  = DkSurface;
        btnCancel.ForeColor  = DkText;
        btnCancel.FlatAppearance.BorderColor = DkBorder;
        btnRun.Text          = "Run";
        btnRun.AutoSize      = true;
        btnRun.Padding       = new Padding(12, 4, 12, 4);
        btnRun.Margin        = new Padding(8, 4, 0, 4);
        btnRun.FlatStyle     = FlatStyle.Flat;
        btnRun.BackColor     = DkAccent;
        btnRun.ForeColor     = Color.White;
        btnRun.Enabled       = false; // Run is disabled until at least one log is selected
        btnRun.FlatAppearance.BorderColor      = DkAccent;
        btnRun.FlatAppearance.MouseOverBackColor = Color.FromArgb(52, 86, 163);
        btnRun.FlatAppearance.MouseDownBackColor = Color.FromArgb(38, 65, 143);

        // Used by the Select buttons and called once before the dialog shows, so a list already
        // filled by DiscoverLogs enables Run straight away.
        void UpdateRunState() => btnRun.Enabled = clb.CheckedItems.Count > 0;

        // ItemCheck fires before the check state changes, so reading CheckedItems directly would
        // give the old count. BeginInvoke defers the read until after the change. For example,
        // unchecking the last checked item yields 0 and disables Run.
        clb.ItemCheck   += (_, _) => dlg.BeginInvoke(() => btnRun.Enabled = clb.CheckedItems.Count > 0); // Enable Run when ≥1 item checked
        btnSelectAll.Click  += (_, _) => UpdateRunState();
        btnSelectNone.Click += (_, _) => UpdateRunState();

        btnBrowse.Click += (_, _) =>
        {
            // Each picked file is trimmed, kept only if it exists, labelled "[CUSTOM]" plus its
            // file name, and added already checked. There is no check against paths already in the
            // list, so the same file can appear twice.
            using var dlgFile = new OpenFileDialog();
            dlgFile.Title       = "Select Log File";
            dlgFile.Filter      = "Log files (*.log;*.txt)|*.log;*.txt|All files (*.*)|*.*";
            dlgFile.Multiselect = true;
            if (dlgFile.ShowDialog() == DialogResult.OK)
            {
                foreach (var file in dlgFile.FileNames)
                {
                    var trimmedFile = file.Trim();
                    if (File.Exists(trimmedFile)) clb.Items.Add(new LogFileItem("[CUSTOM] " + Path.GetFileName(trimmedFile), trimmedFile), true);
                }
                // Recomputes Run's state once all the new checked items are in the list.
                dlg.BeginInvoke(() => btnRun.Enabled = clb.CheckedItems.Count > 0); // Enable Run when ≥1 item checked
            }
        };

        btnCancel.Click += (_, _) => dlg.Close();
        btnRun.Click   += (_, _) => 
        {
            // Close on a form shown with ShowDialog hides it without disposing it, so clb is still
            // readable on the next line.
            dlg.Close();
            var checkedItems = clb.CheckedItems.Cast<LogFileItem>().ToList();
            try
            {
                // For example, 24 hours with two checked files gives: -HoursBack 24 -LogPaths
                // "C:\a.log;C:\b.txt". All paths are joined with ";" inside one quoted argument.
                var args = $"-HoursBack {selectedHours}";
                // Run is disabled when nothing is checked, so this is normally true. Without any
                // items, only -HoursBack is passed.
                if (checkedItems.Count > 0)
                {
                    var paths = checkedItems.Select(item => item.FullPath);
                    args += $" -LogPaths \"{string.Join(";", paths)}\"";
                }
                
                // Same launch pattern as the host check: a null process means no refresh, and
                // otherwise the exit triggers RefreshReports on the UI thread.
                var xrefProc = ScriptRunner.RunElevated("Invoke-FenleLioLogCrossReference.ps1", args);
                if (xrefProc != null)
                {
                    xrefProc.EnableRaisingEvents = true;
                    xrefProc.Exited += (_, _) => BeginInvoke(RefreshReports);
                }
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Same handling as the host dialog for the filtered error code; other failures are
                // not caught here.
                MessageBox.Show(
                    "Log Cross-Reference requires administrator privileges. The diagnostic was cancelled.",
                    "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };

        // With the right-to-left flow, the buttons appear from the right edge as Cancel, Run,
        // Browse.
        btnPanel.Controls.Add(btnCancel);
        btnPanel.Controls.Add(btnRun);
        btnPanel.Controls.Add(btnBrowse);

        layout.Controls.Add(lblDesc, 0, 0);
        layout.Controls.Add(selectButtonsPanel, 0, 1);
        layout.Controls.Add(clb,     0, 2);
        layout.Controls.Add(gbTime,  0, 3);
        layout.Controls.Add(btnPanel, 0, 4);
        dlg.Controls.Add(layout);
        UpdateRunState();
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Adds every source it finds, each pre-checked, in a fixed order: two logs at fixed install
    /// paths, two per-user connector folders, then imported files. Missing files or folders are
    /// skipped without any message, so the list may be empty.
    /// </summary>
    private static void DiscoverLogs(CheckedListBox clb)
    {
        // 1. Sentry Logs
        if (File.Exists(@"C:\Program Files\FenleLio\Sentry\Agent.log"))
            clb.Items.Add(new LogFileItem("[SENTRY] Agent.log", @"C:\Program Files\FenleLio\Sentry\Agent.log"), true);

        // 2. Secure Connect Logs
        if (File.Exists(@"C:\Program Files\FenleLio\Secure Connect\Secure Connect.log"))
            clb.Items.Add(new LogFileItem("[SECURE CONNECT] Secure Connect.log", @"C:\Program Files\FenleLio\Secure Connect\Secure Connect.log"), true);

        // 3. Connector Headless Logs (AppData\FenleLio Connector\win_headless_logs_*.txt)
        string appDataConnector = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenleLio Connector");
        if (Directory.Exists(appDataConnector))
        {
            // Only files last written within seven days of local now are listed; a file last
            // written eight days ago is left out. The survivors are ordered by full path,
            // descending.
            var cutoff = DateTime.Now.AddDays(-7);
            var files = Directory.GetFiles(appDataConnector, "win_headless_logs_*.txt")
                .OrderByDescending(f => f);
            foreach (var f in files)
            {
                if (File.GetLastWriteTime(f) >= cutoff)
                    clb.Items.Add(new LogFileItem($"[CONNECTOR] {Path.GetFileName(f)}", f), true);
            }
        }

        // 4. Connector Native & Headless Logs (%LOCALAPPDATA%\TruGrid\Logs\win_headless_logs_*.txt, win_native_logs_*.txt)
        string localConnector = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"FenleLio\Logs");
        if (Directory.Exists(localConnector))
        {
            var cutoff = DateTime.Now.AddDays(-7);
            // The two name patterns are merged before sorting, so headless and native files
            // interleave by path rather than being grouped by pattern.
            var files = Directory.GetFiles(localConnector, "win_headless_logs_*.txt")
                .Concat(Directory.GetFiles(localConnector, "win_native_logs_*.txt"))
                .OrderByDescending(f => f);
            foreach (var f in files)
            {
                if (File.GetLastWriteTime(f) >= cutoff)
                    clb.Items.Add(new LogFileItem($"[CONNECTOR] {Path.GetFileName(f)}", f), true);
            }
        }

        // 5. Imported logs
        string importedDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "FenleLio Reports", "imported-logs");
        if (Directory.Exists(importedDir))
        {
            // Searches all subfolders and matches .log or .txt regardless of case. Results are
            // sorted ascending by path, and unlike the connector folders there is no age cutoff.
            var files = Directory.GetFiles(importedDir, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f);
            foreach (var f in files)
            {
                clb.Items.Add(new LogFileItem($"[IMPORTED] {Path.GetFileName(f)}", f), true);
            }
        }
    }

    /// <summary>
    /// Handles the contact-support click; all the work happens in ShowReportSelectionDialog.
    /// </summary>
    private void OnContactSupportClick(object sender, EventArgs e) => ShowReportSelectionDialog();
}
