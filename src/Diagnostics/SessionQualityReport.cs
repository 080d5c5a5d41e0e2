/*
 * Builds one self-contained HTML page from a list of samples. The page has a header with the
 * session label and the overall result from RdpSessionMonitor.Evaluate, two SVG charts from
 * LineChart, and a table with one row per sample. The file name's prefix and timestamp follow the
 * pattern ReportScanner parses, so the report is listed with type "Session Quality".
 */
using System.Net;
using System.Text;
using ZalbeTec.Plots;
using ZalbeTec.Probes;

namespace ZalbeTec.Diagnostics;

// Writes a captured run of session quality samples as an HTML report.
public static class SessionQualityReport
{
    public static string Write(IReadOnlyList<QualitySample> samples, string sessionLabel, string folder)
    {
        // Creates the folder when needed and does nothing when it already exists.
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"SessionQuality_{DateTime.Now:yyyy-MM-dd_HHmmss}.html");
        // Evaluate applies the warm-up rule, so with fewer than three samples the result reads
        // "Warming up" even though each table row still gets a level.
        var state = RdpSessionMonitor.Evaluate(samples);

        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>RDP Session Quality</title>")
            .Append("<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse}")
            .Append("td,th{border:1px solid #ccc;padding:3px 8px;text-align:right}</style></head><body>")
            .Append("<h1>RDP Session Quality</h1>")
            .Append($"<p>Session: {WebUtility.HtmlEncode(sessionLabel)}<br>Captured: {DateTime.Now:yyyy-MM-dd HH:mm:ss}<br>")
            .Append($"Result: {WebUtility.HtmlEncode(state.StatusLabel)}<br>{WebUtility.HtmlEncode(state.AggregateMetrics)}</p>")
            .Append(LineChart.Render("Round-trip time (ms)", samples.Select(s => s.RttMs).ToList()))
            .Append(LineChart.Render("Bandwidth (Kbps)", samples.Select(s => s.BandwidthKbps).ToList()))
            .Append("<table><tr><th>Time</th><th>RTT (ms)</th><th>Bandwidth (Kbps)</th><th>Loss (%)</th><th>Level</th></tr>");
        // Rows keep the order given. Each Level cell is Classify applied to that sample alone,
        // independent of the overall result.
        foreach (var s in samples)
            html.Append($"<tr><td>{s.Time:HH:mm:ss}</td><td>{s.RttMs:0}</td><td>{s.BandwidthKbps:0}</td>" +
                        $"<td>{s.LossPercent:0.0}</td><td>{RdpSessionMonitor.Classify(s)}</td></tr>");
        html.Append("</table></body></html>");

        // Overwrites any file with the same name. The returned path lets the caller open or list
        // the report.
        File.WriteAllText(path, html.ToString(), Encoding.UTF8);
        return path;
    }
}
