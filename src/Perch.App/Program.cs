/*
 * Prepares paths and logging, then either removes hooks from both agents and exits, or enforces a
 * single running copy. A named mutex detects an existing instance; a second launch signals a named
 * event and exits. The first instance waits on that event on the thread pool and marshals
 * ShowMainWindow onto the UI thread. The WPF app runs until explicit shutdown, with controller
 * Start and Stop bound to its Startup and Exit events.
 */
using System;
using System.Linq;
using System.Threading;
using Perch.App.Platform;
using Perch.Core;

namespace Perch.App;

/// <summary>Entry point: the hook-removal switch, the single-instance guard (a second launch asks the running one
/// to show its window), and the WPF application loop.</summary>
public static class Program
{
    public const string MutexName = "Perch.Windows.SingleInstance";
    private const string ShowEventName = "Perch.Windows.ShowWindow";

    [STAThread]
    public static int Main(string[] args)
    {
        var paths = PerchPaths.Default;
        paths.Ensure();
        Log.FilePath = paths.LogFile;

        // Each agent is uninstalled in its own try, so one failure still lets the other be removed
        // and startup registration be cleared. This branch returns before the mutex, so it runs
        // even beside a live copy.
        if (args.Contains("--uninstall-hooks"))
        {
            var installer = new HookInstaller(paths);
            foreach (var agent in new[] { AgentKind.Claude, AgentKind.Codex })
            {
                try
                {
                    installer.Uninstall(agent);
                }
                catch (Exception e)
                {
                    Log.Error($"uninstall hooks ({agent}): {e.Message}");
                }
            }

            Startup.Set(false);
            return 0;
        }

        using var mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            try
            {
                // If the event can't be opened, this copy exits anyway without showing anything.
                using var show = EventWaitHandle.OpenExisting(ShowEventName);
                show.Set();
            }
            catch
            {
            }

            return 0;
        }

        // AutoReset makes each Set wake the waiter exactly once.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Error($"unhandled: {e.Exception}");
            // Marking the exception handled keeps the app running after a UI-thread exception is
            // logged.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error($"fatal: {e.ExceptionObject}");

        var controller = new AppController(app, paths, args.Contains("--background"));
        // Timeout.Infinite waits forever, and executeOnlyOnce false re-arms the wait after each
        // signal, so every later launch shows the window; the callback runs on a pool thread,
        // hence BeginInvoke.
        var wait = ThreadPool.RegisterWaitForSingleObject(
            showEvent,
            (_, _) => app.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (Action)(() => controller.ShowMainWindow())),
            null,
            Timeout.Infinite,
            false);
        app.Startup += (_, _) => controller.Start();
        app.Exit += (_, _) => controller.Stop();

        var exitCode = app.Run();
        wait.Unregister(null);
        // Keeps the mutex reachable until the app loop ends, so this process holds the name for
        // its whole run.
        GC.KeepAlive(mutex);
        return exitCode;
    }
}
