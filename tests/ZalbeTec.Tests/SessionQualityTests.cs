/*
 * Checks the RDP session quality monitor. It covers the start/stop cycle when no session exists,
 * how the session picker keeps a choice across rebuilds, how samples map to a quality level and
 * metric lines, and the captured HTML report. The evaluation and report methods are static and are
 * called directly; the picker and button checks go through the form.
 */
using ZalbeTec.Diagnostics;
using ZalbeTec.Network;
using ZalbeTec.Probes;

namespace ZalbeTec.Tests;

public class SessionQualityTests
{
    /// <summary>
    /// The defaults make a healthy sample, so each case changes only the metric it tests.
    /// </summary>
    private static QualitySample Sample(double rtt, double kbps = 10_000, double loss = 0) => new(DateTime.Now, rtt, kbps, loss);

    [Fact]
    public void Start_monitor_shows_the_no_session_state_here_and_stop_returns_to_stopped()
    {
        Ui.WithForm(form =>
        {
            var start = Ui.Get<Button>(form, "_btnStartMonitor");
            var status = Ui.Get<Label>(form, "_lblSessionStatus");
            start.PerformClick();
            Assert.Equal("Stop Monitor", start.Text);
            // The test machine has no RDP session, so the status settles on this text and capture
            // stays disabled.
            Assert.True(Ui.Until(() => status.Text == "No active RDP session", 5000));
            Assert.False(Ui.Get<Button>(form, "_btnCaptureReport").Enabled);

            start.PerformClick();
            // The pump lets the monitor wind down before the stopped state is checked.
            Ui.Pump(2500);
            Assert.Equal("Monitor stopped", status.Text);
            Assert.Equal("Start Monitor", start.Text);
        });
    }

    [Fact]
    public void Picker_keeps_the_operators_pick_across_rebuilds()
    {
        Ui.WithForm(form =>
        {
            var a = new RdpSessionInfo(2, "alice", "PC-A", "");
            var b = new RdpSessionInfo(3, "bob", "", "10.0.0.9");
            var mstsc = new OutgoingRdpSessionInfo(4321, "server01", "m42");
            var combo = Ui.Get<ComboBox>(form, "_cboTrackedSession");
            // Two incoming sessions plus one outgoing session give three entries.
            Ui.Call(form, "RebuildPicker", new[] { a, b }, new[] { mstsc });
            Assert.Equal(3, combo.Items.Count);
            // Index 1 is the second incoming session, which has only an address and no client
            // name.
            combo.SelectedIndex = 1;

            Ui.Call(form, "RebuildPicker", new[] { a, b }, Array.Empty<OutgoingRdpSessionInfo>());
            // The pick survives a rebuild that drops another entry. With an empty client name, the
            // label uses the client address.
            Assert.Equal("Incoming: bob from 10.0.0.9 (session 3)", combo.SelectedItem!.ToString());
            Assert.True(combo.Enabled);

            // Once the picked session is gone, the selection moves to the only remaining entry.
            Ui.Call(form, "RebuildPicker", Array.Empty<RdpSessionInfo>(), new[] { mstsc });
            var picked = (PickerSession)combo.SelectedItem!;
            Assert.Equal("Outgoing: server01", picked.ToString());
            // The outgoing session's third constructor value shows up in its note.
            Assert.Contains("FenleLio machine: m42", picked.Note);
        });
    }

    [Fact]
    public void Level_warms_up_then_follows_each_threshold_of_the_latest_sample()
    {
        // No samples give Grey. Fewer than three samples give Warming with a count out of three.
        Assert.Equal(QualityLevel.Grey, RdpSessionMonitor.Evaluate([]).Level);
        var warming = RdpSessionMonitor.Evaluate([Sample(20), Sample(20)]);
        Assert.Equal(QualityLevel.Warming, warming.Level);
        Assert.Equal("Warming up (2/3)", warming.StatusLabel);

        QualityLevel After(QualitySample last) => RdpSessionMonitor.Evaluate([Sample(20), Sample(20), last]).Level;
        // These cases pin the edges. 149 ms, 2000 kbps and 0.9% loss stay green. 150 ms, 1999 kbps
        // or 1% loss each turn amber. 300 ms, 511 kbps or 5% loss each turn red.
        Assert.Equal(QualityLevel.Green, After(Sample(149, 2000, 0.9)));
        Assert.Equal(QualityLevel.Amber, After(Sample(150)));
        Assert.Equal(QualityLevel.Amber, After(Sample(20, 1999)));
        Assert.Equal(QualityLevel.Amber, After(Sample(20, 10_000, 1)));
        Assert.Equal(QualityLevel.Red, After(Sample(300)));
        Assert.Equal(QualityLevel.Red, After(Sample(20, 511)));
        Assert.Equal(QualityLevel.Red, After(Sample(20, 10_000, 5)));
    }

    [Fact]
    public void Current_reading_and_session_aggregate_cover_every_sample()
    {
        var state = RdpSessionMonitor.Evaluate([Sample(100, 8000, 0), Sample(20, 4000, 2), Sample(60, 6000, 1)]);
        // Now reflects the last sample: 60 ms, 6000 kbps shown as 6.0 Mbps, and 1.0% loss.
        Assert.Equal("Now:     RTT 60 ms · 6.0 Mbps · loss 1.0%", state.CurrentMetrics);
        // Over all three samples, RTT avg is (100+20+60)/3 = 60 and max is 100. The lowest
        // bandwidth is 4000 kbps, shown as 4.0 Mbps. Loss avg is (0+2+1)/3 = 1.0%.
        Assert.Equal("Session: RTT avg 60 / max 100 ms · min 4.0 Mbps · loss avg 1.0% · 3 samples", state.AggregateMetrics);
    }

    [Fact]
    public void Capture_report_holds_every_sample_and_the_chart()
    {
        string folder = Path.Combine(Path.GetTempPath(), "zalbetec-sq-" + Guid.NewGuid().ToString("N"));
        // Seven samples with RTT 11 to 77 ms and bandwidth 5001 to 5007 kbps, so every table row
        // is distinct.
        var samples = Enumerable.Range(1, 7).Select(i => Sample(i * 11, 5000 + i, 0)).ToList();
        string path = SessionQualityReport.Write(samples, "Incoming: alice <PC-A>", folder);

        Assert.Matches(@"SessionQuality_\d{4}-\d{2}-\d{2}_\d{6}\.html$", path);
        string html = File.ReadAllText(path);
        // Eight tr tags means one per sample plus one more.
        Assert.Equal(8, System.Text.RegularExpressions.Regex.Matches(html, "<tr>").Count);
        foreach (var s in samples) Assert.Contains($"<td>{s.RttMs:0}</td><td>{s.BandwidthKbps:0}</td>", html);
        // The session label is HTML-escaped in the report.
        Assert.Contains("alice &lt;PC-A&gt;", html);
        var points = System.Text.RegularExpressions.Regex.Match(html, "<polyline[^>]*points=\"([^\"]*)\"").Groups[1].Value;
        // The chart's polyline has one point per sample.
        Assert.Equal(7, points.Split(' ').Length);
    }
}
