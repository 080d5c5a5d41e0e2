/*
 * Entry point plus helpers for the machine-wide trusted RDP certificate list. When started with
 * --apply-thumbprint or --remove-thumbprint, the program only edits the TrustedCertThumbprints
 * policy value and exits with 0 on success or 1 on failure, which lets an elevated copy do the
 * HKLM write. Otherwise it runs the main window. The value is a comma-separated list that is read,
 * changed in memory and written back whole.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace ZalbeTec;

internal static class Program
{
    // SHA-1 thumbprint of the FenleLio RDP signing certificate.
    internal const string FenleLioThumbprint = "5E1A0C3D9B7F24E86A1D0F3C7B92E4A5D8C61F07";

    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
    private const string ThumbprintsValue = "TrustedCertThumbprints";

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Elevated relaunch from MainForm.LaunchElevatedOp: do the registry op and exit.
        if (args.Contains("--apply-thumbprint"))  return SetThumbprint()   ? 0 : 1;
        // The flags are checked in order, so when both are given only the apply runs.
        if (args.Contains("--remove-thumbprint")) return ClearThumbprint() ? 0 : 1;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        return 0;
    }

    public static bool IsElevated
    {
        get
        {
            // True only when the process token holds the Administrators role; any failure counts
            // as not elevated.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }

    private static List<string> ReadThumbprints()
    {
        using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
        // A missing key or value yields an empty list. Entries are trimmed and blanks dropped, so
        // " A, ,B" gives A and B.
        return ((key?.GetValue(ThumbprintsValue) as string) ?? "")
            .Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
    }

    public static bool IsCertTrusted()
    {
        // Compared ignoring case; a read error counts as not trusted.
        try { return ReadThumbprints().Contains(FenleLioThumbprint, StringComparer.OrdinalIgnoreCase); }
        catch { return false; }
    }

    public static bool SetThumbprint() => WriteThumbprints(list =>
    {
        // Adds nothing when the thumbprint is already present, so repeated runs leave a single
        // entry.
        if (!list.Contains(FenleLioThumbprint, StringComparer.OrdinalIgnoreCase))
            list.Add(FenleLioThumbprint);
    });

    /// <summary>
    /// Removes every copy, whatever its letter case.
    /// </summary>
    public static bool ClearThumbprint() => WriteThumbprints(list =>
        list.RemoveAll(t => string.Equals(t, FenleLioThumbprint, StringComparison.OrdinalIgnoreCase)));

    // Other thumbprints in the list are kept as they are.
    private static bool WriteThumbprints(Action<List<string>> change)
    {
        try
        {
            var list = ReadThumbprints();
            change(list);
            // Creates the key when missing. Writing under HKLM needs administrator rights, and a
            // denied write ends in the catch and returns false.
            using var key = Registry.LocalMachine.CreateSubKey(PolicyKey);
            // An empty list removes the value rather than storing an empty string; the false
            // argument avoids an error when the value is already gone.
            if (list.Count == 0) key.DeleteValue(ThumbprintsValue, false);
            else key.SetValue(ThumbprintsValue, string.Join(",", list));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
