/*
 * Renders one series as an inline SVG string. Values are scaled against the series maximum and
 * spread evenly across a fixed plot area, with two axes and max and 0 labels on the left.
 */
using System.Globalization;

namespace ZalbeTec.Plots;

// A plain inline SVG line chart of one series.
public static class LineChart
{
    /// <summary>
    /// The plot area is 720−50−10 = 660 wide and 220−24−28 = 168 high.
    /// </summary>
    private const int Width = 720, Height = 220, Left = 50, Right = 10, Top = 24, Bottom = 28;

    public static string Render(string title, IReadOnlyList<double> values)
    {
        var inv = CultureInfo.InvariantCulture;
        // The floor of 1 keeps an empty or all-zero series from dividing by zero. For example,
        // values 0,0 give max 1 and a flat line on the axis.
        double max = Math.Max(1, values.DefaultIfEmpty(0).Max());
        double plotW = Width - Left - Right, plotH = Height - Top - Bottom;
        // Three values give a step of 330, so x = 50, 380 and 710. A single value sits at x = 50
        // with step 0.
        double step = values.Count > 1 ? plotW / (values.Count - 1) : 0;
        // Invariant culture keeps '.' as the decimal mark in coordinates. Y grows downward, so the
        // maximum value lands at y = 24 and 0 at y = 192.
        string points = string.Join(" ", values.Select((v, i) => string.Format(inv, "{0:0.0},{1:0.0}",
            Left + i * step, Top + plotH - v / max * plotH)));

        return string.Format(inv,
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">" +
            "<text x=\"{2}\" y=\"16\" font-family=\"sans-serif\" font-size=\"13\">{3}</text>" +
            "<line x1=\"{2}\" y1=\"{4}\" x2=\"{2}\" y2=\"{5}\" stroke=\"#888\"/>" +
            "<line x1=\"{2}\" y1=\"{5}\" x2=\"{6}\" y2=\"{5}\" stroke=\"#888\"/>" +
            "<text x=\"{7}\" y=\"{8}\" font-family=\"sans-serif\" font-size=\"11\" text-anchor=\"end\">{9:0.#}</text>" +
            "<text x=\"{7}\" y=\"{5}\" font-family=\"sans-serif\" font-size=\"11\" text-anchor=\"end\">0</text>" +
            "<polyline fill=\"none\" stroke=\"#2e6fd8\" stroke-width=\"2\" points=\"{10}\"/></svg>",
            Width, Height, Left, System.Net.WebUtility.HtmlEncode(title), Top, Top + plotH, Width - Right,
            Left - 4, Top + 4, max, points);
    }
}
