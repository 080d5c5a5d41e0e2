/*
 * Lists the HTML reports in one desktop folder, newest first, taking each report's type and time
 * from its file name.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalbeTec;

internal sealed record ReportEntry(DateTime Timestamp, string ProbeType, string FilePath);

// The reports folder: one <ReportType>_yyyy-MM-dd_HHmmss.html per run.
internal static class ReportScanner
{
    public static string ReportsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "FenleLio Reports", "reports");

    private static readonly Regex NamePattern = new(@"^([A-Za-z]+)_(\d{4}-\d{2}-\d{2}_\d{6})$");

    public static List<ReportEntry> Scan()
    {
        // A missing folder gives an empty list rather than an error.
        if (!Directory.Exists(ReportsFolder)) return [];
        return Directory.GetFiles(ReportsFolder, "*.html")
            .Select(ToEntry)
            .OrderByDescending(e => e.Timestamp)
            .ToList();
    }

    private static ReportEntry ToEntry(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        var m = NamePattern.Match(name);
        // The timestamp must parse exactly. A name like SessionQuality_<date>_<time> gives type
        // "Session Quality", because a space is inserted wherever a capital follows a lowercase
        // letter.
        if (m.Success && DateTime.TryParseExact(m.Groups[2].Value, "yyyy-MM-dd_HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
            return new ReportEntry(ts, Regex.Replace(m.Groups[1].Value, "(?<=[a-z])(?=[A-Z])", " "), path);
        // Files with other names are still listed, using the whole name as the type and the file's
        // last write time.
        return new ReportEntry(File.GetLastWriteTime(path), name, path);
    }
}
