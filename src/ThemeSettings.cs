/*
 * Keeps the dark or light theme choice in one HKCU string value, read once on first use and
 * written on each toggle.
 */
using Microsoft.Win32;

namespace ZalbeTec;

// Dark/light choice, kept in HKCU\Software\ZalbeTec.
internal static class ThemeSettings
{
    private const string KeyPath = @"Software\ZalbeTec";

    public static bool IsDark { get; private set; } = Load();

    private static bool Load()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // Only the exact string "Light" selects light. A missing key or value, any other text,
            // or a read error all mean dark.
            return key?.GetValue("Theme") as string != "Light";
        }
        catch { return true; }
    }

    public static void Toggle()
    {
        // Flipped before the write is tried; the saved string is "Dark" or "Light".
        IsDark = !IsDark;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue("Theme", IsDark ? "Dark" : "Light");
        }
        catch { /* the choice still applies for this run */ }
    }
}
