/*
 * Runs PowerShell scripts that are embedded in the assembly. Each run first writes the script to a
 * temp folder, then starts powershell.exe on that file. Run and RunElevated open a visible window,
 * and the elevated form goes through UAC. RunDiagnosticCapture hides the window, collects both
 * output streams and reports the exit code through a callback.
 */
using System.Diagnostics;
using System.Reflection;

namespace ZalbeTec;

// Extracts the embedded PowerShell scripts to %TEMP%\ZalbeTec and runs them.
internal static class ScriptRunner
{
    private static readonly string TempDir = Path.Combine(Path.GetTempPath(), "ZalbeTec");

    /// <summary>
    /// Holds the stderr of the last diagnostic run that exited non-zero; each such failure
    /// overwrites it.
    /// </summary>
    public static readonly string ErrorLogPath = Path.Combine(TempDir, "last-error.log");

    /// <summary>
    /// The manifest resource name doubles as the file name. The file is rewritten on every call, so
    /// the copy on disk matches the embedded script.
    /// </summary>
    public static string EnsureExtracted(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Script not found in application resources.", name);
        Directory.CreateDirectory(TempDir);
        string path = Path.Combine(TempDir, name);
        using (var fs = File.Create(path))
            stream.CopyTo(fs);
        return path;
    }

    /// <summary>
    /// Skips profile loading and bypasses execution policy for this process only. Args are appended
    /// exactly as given, so callers must quote them themselves.
    /// </summary>
    private static ProcessStartInfo StartInfo(string name, string args) =>
        new("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{EnsureExtracted(name)}\" {args}")
        {
            UseShellExecute = true,
        };

    // Visible console window.
    public static Process? Run(string name, string args) => Process.Start(StartInfo(name, args));

    /// <summary>
    /// Disposing only releases the handle; the script keeps running.
    /// </summary>
    public static void LaunchFireAndForget(string name, string args) => Run(name, args)?.Dispose();

    // A declined UAC prompt surfaces as Win32Exception 1223.
    public static Process? RunElevated(string name, string args)
    {
        var psi = StartInfo(name, args);
        // The runas verb works only with shell execute, which StartInfo turns on.
        psi.Verb = "runas";
        return Process.Start(psi);
    }

    public static void RunDiagnostic(string name, string args, Action<int> onExit) =>
        RunDiagnosticCapture(name, args, (exitCode, _, _) => onExit(exitCode));

    // onExit(exit code, stdout, stderr) runs on a background thread.
    public static void RunDiagnosticCapture(string name, string args, Action<int, string, string> onExit)
    {
        var psi = StartInfo(name, args);
        // Redirecting output requires shell execute to be off.
        psi.UseShellExecute        = false;
        psi.CreateNoWindow         = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError  = true;
        // Start errors are thrown here to the caller, before any background work begins.
        var proc = Process.Start(psi)!;

        Task.Run(() =>
        {
            using (proc)
            {
                // Both streams are read at once, before waiting, so a full stderr pipe cannot
                // stall the script while stdout is being read.
                var stdout = proc.StandardOutput.ReadToEndAsync();
                var stderr = proc.StandardError.ReadToEndAsync();
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                {
                    try
                    {
                        File.WriteAllText(ErrorLogPath,
                            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {name} exited with code {proc.ExitCode}\r\n{stderr.Result}");
                    }
                    catch { /* the caller still reports the exit code */ }
                }
                // Result waits for each read to reach end of stream, so the callback gets the full
                // output.
                onExit(proc.ExitCode, stdout.Result, stderr.Result);
            }
        });
    }
}
