/*
 * Shared helpers for the tests. They include an STA runner that rethrows the body's exception, a
 * form harness that pumps the message loop, reflection access to private members, report file
 * creation and lookup, and a wrapper that runs a script and blocks until its callback reports. The
 * assembly attribute runs tests one at a time, because they share the registry, environment
 * variables and the reports folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalbeTec.Tests;

// Runs form code on an STA thread, reaches the form's private members, and makes report files.
internal static class Ui
{
    // Reports go to a Desktop of the tests' own (Mono and pwsh both read XDG_DESKTOP_DIR).
    static Ui()
    {
        // An existing value is left alone so a run can choose its own Desktop; otherwise each run
        // gets a fresh temp folder.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR")))
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR",
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalbetec-tests-" + Guid.NewGuid().ToString("N"))).FullName);
    }

    /// <summary>
    /// Lets Get and Call reach private, public, instance and static members alike.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static void Sta(Action body)
    {
        Exception? error = null;
        // The exception is captured on the worker thread and rethrown on the caller with its
        // original stack trace, so a failed assert fails the test.
        var thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
        // WinForms controls and modal dialogs need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void WithForm(Action<MainForm> body) => Sta(() =>
    {
        using var form = new MainForm();
        form.Show();
        // The 300 ms pump lets the form's load-time work post its first results before the body
        // runs.
        Pump(300);
        body(form);
        form.Close();
    });

    public static void Pump(int ms)
    {
        var sw = Stopwatch.StartNew();
        // DoEvents keeps timers and posted callbacks running while the test waits.
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    public static bool Until(Func<bool> condition, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        // The condition is checked before the first wait, so a condition that is already true
        // returns at once. False is returned once the timeout passes.
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, Any)!.GetValue(target)!;

    /// <summary>
    /// A Type target calls a static method and anything else calls an instance method. The lookup
    /// is by name only, so an overloaded name throws.
    /// </summary>
    public static object? Call(object target, string method, params object?[] args) =>
        (target as Type ?? target.GetType()).GetMethod(method, Any)!.Invoke(target is Type ? null : target, args);

    public static string NewReport(string type, DateTime when, string body = "<html></html>")
    {
        Directory.CreateDirectory(ReportScanner.ReportsFolder);
        // The name follows the type_timestamp pattern from which the form's report list reads each
        // report's type and time.
        string path = Path.Combine(ReportScanner.ReportsFolder, $"{type}_{when:yyyy-MM-dd_HHmmss}.html");
        File.WriteAllText(path, body);
        return path;
    }

    public static string[] Reports(string type) =>
        Directory.Exists(ReportScanner.ReportsFolder)
            ? Directory.GetFiles(ReportScanner.ReportsFolder, type + "_*.html")
            : [];

    public static void ClearReports()
    {
        if (Directory.Exists(ReportScanner.ReportsFolder))
            foreach (var f in Directory.GetFiles(ReportScanner.ReportsFolder)) File.Delete(f);
    }

    // Runs an embedded script the way the form's diagnostics do, and waits for it.
    public static (int Code, string Out, string Err) RunScript(string name, string args)
    {
        var done = new TaskCompletionSource<(int, string, string)>();
        // The callback completes the task with the exit code, stdout and stderr. The wait fails
        // the test after two minutes.
        ScriptRunner.RunDiagnosticCapture(name, args, (code, stdout, stderr) => done.SetResult((code, stdout, stderr)));
        Assert.True(done.Task.Wait(120_000), name + " did not finish");
        return done.Task.Result;
    }
}
