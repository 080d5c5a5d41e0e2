/*
 * Checks the main window's layout, the theme switch, report grid refresh and delete, the update
 * check shown on the version link, and the info popovers. The update test serves a manifest from a
 * local HttpListener and points the form at it through an environment variable. It deletes the
 * update cache before each form so that every check goes to the server.
 */
using System.Net;
using Microsoft.Win32;

namespace ZalbeTec.Tests;

public class WindowTests
{
    [Fact]
    public void Window_opens_with_header_four_cards_grid_and_footer()
    {
        Ui.WithForm(form =>
        {
            Assert.NotNull(Ui.Get<PictureBox>(form, "_headerLogo").Image);
            // The four cards are group boxes in the form's first child container, in this order.
            var cards = form.Controls[0].Controls.OfType<GroupBox>().Select(g => g.Text).ToArray();
            Assert.Equal(["Component Status", "RDP Session Quality", "Diagnostics", "Tools"], cards);
            var grid = Ui.Get<DataGridView>(form, "_grid");
            Assert.True(grid.Visible && grid.Height > 50);
            // The footer is the version link's parent.
            Assert.True(Ui.Get<LinkLabel>(form, "_lnkVersion").Parent!.Visible);
        });
    }

    [Fact]
    public void Theme_button_switches_dark_and_light_and_keeps_the_choice()
    {
        bool wasDark = ThemeSettings.IsDark;
        Ui.WithForm(form =>
        {
            var before = form.BackColor;
            Ui.Get<Button>(form, "_btnTheme").PerformClick();
            Assert.Equal(!wasDark, ThemeSettings.IsDark);
            Assert.NotEqual(before, form.BackColor);
            // The choice is stored per user under Software\ZalbeTec as Light or Dark.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\ZalbeTec"))
                Assert.Equal(wasDark ? "Light" : "Dark", key!.GetValue("Theme"));
            Ui.Get<Button>(form, "_btnTheme").PerformClick();
            // A second click restores the original colours.
            Assert.Equal(before, form.BackColor);
        });
    }

    [Fact]
    public void Refresh_lists_a_dropped_report_newest_first_and_the_delete_button_removes_it()
    {
        Ui.ClearReports();
        Ui.NewReport("BrokerReachability", new DateTime(2026, 12, 11, 10, 15, 0));
        // The timestamps in the file names decide the order, not the creation order. This one is
        // later, so it must be listed first.
        string newest = Ui.NewReport("TraceRoute", new DateTime(2026, 12, 11, 11, 0, 0));
        Ui.WithForm(form =>
        {
            var grid = Ui.Get<DataGridView>(form, "_grid");
            Ui.Get<Button>(form, "_btnRefresh").PerformClick();
            // Refresh reads the reports from disk.
            Assert.Equal(2, grid.Rows.Count);
            Assert.Equal("2026-12-11 11:00:00", grid.Rows[0].Cells["Timestamp"].Value);
            // The type prefix from the file name is split into words for display.
            Assert.Equal("Trace Route", grid.Rows[0].Cells["ProbeType"].Value);
            Assert.Equal("Broker Reachability", grid.Rows[1].Cells["ProbeType"].Value);

            // Clicking the Delete cell of row 0 removes that report file and its row.
            Ui.Call(form, "OnGridCellClick", grid, new DataGridViewCellEventArgs(grid.Columns["Delete"].Index, 0));
            Assert.False(File.Exists(newest));
            Assert.Equal(1, grid.Rows.Count);
        });
    }

    [Fact]
    public void Version_link_shows_update_available_up_to_date_and_check_failed()
    {
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeTec", "update-cache.json");
        var listener = new HttpListener();
        string url = "http://127.0.0.1:18931/latest.json";
        listener.Prefixes.Add("http://127.0.0.1:18931/");
        listener.Start();
        // The listener loop reads this on every request, so each VersionText call can change the
        // manifest version served.
        string latest = "";
        _ = Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var ctx = listener.GetContext();
                byte[] body = System.Text.Encoding.UTF8.GetBytes(
                    $"{{\"latestVersion\":\"{latest}\",\"downloadUrl\":\"http://127.0.0.1/get\",\"releaseNotesUrl\":\"http://127.0.0.1/notes\"}}");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("ZALBETEC_MANIFEST_URL", url);
        try
        {
            string VersionText(string manifestVersion, bool serverUp)
            {
                latest = manifestVersion;
                // Stopping the listener makes the check fail, which the third case needs, so that
                // case must run last.
                if (!serverUp) listener.Stop();
                // Deleting the cache makes the form fetch the manifest instead of using a stored
                // answer.
                File.Delete(cache);
                string text = "";
                Ui.WithForm(form =>
                {
                    var link = Ui.Get<LinkLabel>(form, "_lnkVersion");
                    // The link shows a Checking text until the result arrives.
                    Assert.True(Ui.Until(() => !link.Text.StartsWith("Checking")));
                    text = link.Text;
                });
                return text;
            }
            // The running version is v1.0.0. A higher manifest version offers the update, an equal
            // one reads up to date, and an unreachable server shows a failure.
            Assert.Equal("v1.0.0 · Update available: v9.1.0", VersionText("9.1.0", true));
            Assert.Equal("v1.0.0 · Up to date", VersionText("1.0.0", true));
            Assert.Equal("v1.0.0 · Update check failed", VersionText("9.1.0", false));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALBETEC_MANIFEST_URL", null);
            listener.Close();
            File.Delete(cache);
        }
    }

    [Fact]
    public void Every_info_button_shows_its_popover()
    {
        Ui.WithForm(form =>
        {
            // Every private instance field whose name starts with _info is treated as an info
            // button, and there must be eleven.
            var infoButtons = form.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Where(f => f.Name.StartsWith("_info")).Select(f => (Button)f.GetValue(form)!).ToList();
            Assert.Equal(11, infoButtons.Count);
            foreach (var info in infoButtons)
            {
                int before = Application.OpenForms.Count;
                info.PerformClick();
                Ui.Pump(50);
                // The popover is taken to be the most recently opened form, and exactly one new
                // form must appear per click.
                var popover = Application.OpenForms.Cast<Form>().Last();
                Assert.Equal(before + 1, Application.OpenForms.Count);
                // A popover's first child container must hold at least two controls. The assert
                // message is the popover's title, so a failure names the popover.
                Assert.True(popover.Controls[0].Controls.Count >= 2, popover.Text);
                popover.Close();
            }
        });
    }
}
