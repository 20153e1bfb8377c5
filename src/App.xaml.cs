/*
 * Sets up crash logging first, then at launch takes one of two paths. With `--apply-update` it
 * hands the following arguments to RemoteServices.ApplyUpdate and ends the process. Otherwise it
 * opens MainWindow, and if `--auto` is followed by an existing file path, it passes that path to
 * AutoStart. All three exception sources write through the static Log, which appends to one file
 * in the temp folder.
 */
using Microsoft.UI.Xaml;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TelsaTix;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
        UnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log("AppDomain", e.ExceptionObject?.ToString() ?? "null");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log("Task", e.Exception.ToString());
            // Marking the exception observed stops it from being escalated once it has been
            // logged.
            e.SetObserved();
        };
    }

    private void OnUnhandled(object sender,
        Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        Log("XAML", e.Message + Environment.NewLine + e.Exception?.ToString());
        // Setting Handled keeps the XAML exception from ending the app, so the log entry is its
        // only trace.
        e.Handled = true;
    }

    public static void Log(string source, string text)
    {
        try
        {
            // Each entry gets a time stamp and a trailing blank line. The empty catch drops a
            // failed write, so logging can never throw from inside the exception handlers.
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "selbevex_error.log"),
                $"[{DateTime.Now:HH:mm:ss.fff}] {source}: {text}{Environment.NewLine}" +
                Environment.NewLine);
        }
        catch { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr window,
        string text, string caption, uint type);

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            var argv = Environment.GetCommandLineArgs();
            int updateIdx = Array.IndexOf(argv, "--apply-update");
            // Three values must follow the flag and the third must parse as an int, as in
            // `--apply-update a b 1234`. Anything shorter or non-numeric falls through to the
            // normal window path.
            if (updateIdx >= 0 && updateIdx + 3 < argv.Length &&
                int.TryParse(argv[updateIdx + 3], out int parentPid))
            {
                try
                {
                    RemoteServices.ApplyUpdate(
                        argv[updateIdx + 1], argv[updateIdx + 2], parentPid);
                }
                catch (Exception ex)
                {
                    Log("ApplyUpdate", ex.ToString());
                    MessageBoxW(IntPtr.Zero,
                        "更新失败：" + ex.Message +
                        "\n详细信息已写入 %TEMP%\\selbevex_error.log。",
                        "QVCam 更新", 0x10);
                    Environment.Exit(1);
                }
                // The catch above exits with code 1 and never returns, so this line is reached
                // only when ApplyUpdate finished without throwing.
                Environment.Exit(0);
                return;
            }
            var window = new MainWindow();
            _window = window;
            window.Activate();
            Log("Launch", "window activated ok");
            int idx = Array.IndexOf(argv, "--auto");
            if (idx >= 0 && idx + 1 < argv.Length && File.Exists(argv[idx + 1]))
            {
                // AutoStart needs a full path; a relative one is taken from the current folder.
                window.AutoStart(Path.GetFullPath(argv[idx + 1]));
                Log("Launch", "auto push started: " + argv[idx + 1]);
            }
        }
        catch (Exception ex)
        {
            Log("Launch", ex.ToString());
            // The exception is rethrown after logging so that a launch failure still ends the app.
            throw;
        }
    }
}
