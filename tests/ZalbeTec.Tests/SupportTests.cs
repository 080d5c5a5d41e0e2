/*
 * Checks the support draft. Picked reports are zipped next to an unsent .eml addressed to support,
 * with the zip attached as base64, and an empty pick creates nothing.
 */
using System.IO.Compression;

namespace ZalbeTec.Tests;

public class SupportTests
{
    [Fact]
    public void Picked_reports_are_zipped_and_attached_to_an_unsent_email_draft()
    {
        Ui.ClearReports();
        string a = Ui.NewReport("BrokerReachability", new DateTime(2026, 12, 11, 9, 0, 0), "broker");
        Ui.NewReport("TraceRoute", new DateTime(2026, 12, 11, 9, 5, 0));
        // The middle report is not picked, so the zip must hold only the first and third.
        string c = Ui.NewReport("ReadLogs", new DateTime(2026, 12, 11, 9, 10, 0), "logs");

        string eml = MainForm.CreateSupportDraft([a, c])!;
        string text = File.ReadAllText(eml);
        Assert.Contains("To: helpfiles@support.example\r\n", text);
        Assert.Contains("X-Unsent: 1\r\n", text);

        // The zip shares the draft's file name and folder.
        string zip = Path.ChangeExtension(eml, ".zip");
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal([Path.GetFileName(a), Path.GetFileName(c)], archive.Entries.Select(e => e.FullName).ToArray());
        string attached = text.Substring(text.IndexOf("attachment; filename=\"" + Path.GetFileName(zip) + "\"\r\n\r\n"));
        // The base64 body starts after the blank line that ends the attachment headers and runs to
        // the next MIME boundary. Decoding it must give the zip's exact bytes.
        string base64 = attached.Split(["\r\n\r\n"], StringSplitOptions.None)[1].Split(["\r\n--"], StringSplitOptions.None)[0];
        Assert.Equal(File.ReadAllBytes(zip), Convert.FromBase64String(base64));
    }

    [Fact]
    public void An_empty_pick_makes_nothing_and_contact_support_is_disabled_without_reports()
    {
        Ui.ClearReports();
        // Counts the files in the folder above the reports folder, so the test can show that an
        // empty pick adds none.
        string folder = Directory.CreateDirectory(Path.GetDirectoryName(ReportScanner.ReportsFolder)!).FullName;
        int before = Directory.GetFiles(folder).Length;
        Assert.Null(MainForm.CreateSupportDraft([]));
        Assert.Equal(before, Directory.GetFiles(folder).Length);
        // With no reports on disk, the contact support button stays disabled.
        Ui.WithForm(form => Assert.False(Ui.Get<Button>(form, "_btnContactSupport").Enabled));
    }
}
