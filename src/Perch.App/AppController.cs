/*
 * Builds the app's live parts and wires them together once WPF starts. The constructor loads
 * settings, stats and the hook installer. Start then creates the session store, the local bridge,
 * the pill and the tray, and subscribes every open surface to store events so each change
 * refreshes whatever is showing. Store, Bridge, Pill and Tray stay null until Start runs, so Stop
 * and RefreshAll tolerate a partly started state. Two dispatcher timers drive background work: one
 * prunes the store every 30 seconds, the other runs the update check. The scheduler class lets the
 * store post callbacks and delayed actions onto the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Perch.App.Platform;
using Perch.App.Ui;
using Perch.Core;
using wpf = System.Windows;

namespace Perch.App;

/// <summary>The single object that assembles the app: paths, settings, the live store, the hook bridge, the pill
/// window, the tray icon — plus the onboarding / install / demo / update actions the UI calls into.</summary>
internal sealed class AppController
{
    private readonly wpf.Application _app;
    /// <summary>
    /// When true, Start skips opening the main window for an onboarded user; onboarding still
    /// appears if it is unfinished.
    /// </summary>
    private readonly bool _background;
    private System.Windows.Threading.DispatcherTimer? _pruneTimer;
    private System.Windows.Threading.DispatcherTimer? _updateTimer;
    /// <summary>
    /// Each holds the open window and is cleared by that window's Closed handler, so a non-null
    /// value means a live window that later Show calls reuse rather than duplicate.
    /// </summary>
    private MainWindow? _main;
    private OnboardingWindow? _onboarding;

    public AppController(wpf.Application app, PerchPaths paths, bool background)
    {
        _app = app;
        _background = background;
        Paths = paths;
        Settings = Perch.Core.Settings.Load(paths.SettingsFile);
        Stats = new Stats(paths.StatsFile);
        Installer = new HookInstaller(paths);
    }

    public PerchPaths Paths { get; }
    public Perch.Core.Settings Settings { get; }
    public Stats Stats { get; }
    public HookInstaller Installer { get; }
    /// <summary>
    /// These are assigned in Start; the null-forgiving initializers mean reading them before Start
    /// yields null despite the non-nullable types.
    /// </summary>
    public SessionStore Store { get; private set; } = null!;
    public BridgeServer Bridge { get; private set; } = null!;
    public PillWindow Pill { get; private set; } = null!;
    public TrayIcon Tray { get; private set; } = null!;

    /// <summary>Why the local bridge couldn't start, if it couldn't — surfaced rather than silently dead.</summary>
    public string? BridgeError { get; private set; }

    /// <summary>The newest release on the feed, or null when we're current (or the check hasn't landed).</summary>
    public ReleaseInfo? AvailableUpdate { get; private set; }

    /// <summary>What to show under "About": a result line, "Checking…", or nothing.</summary>
    public string UpdateStatus { get; private set; } = "";
    public event Action? UpdateChanged;

    public static string Version
    {
        get
        {
            var v = typeof(AppController).Assembly.GetName().Version;
            // Build is -1 when the assembly version has only two parts, so Math.Max clamps it; for
            // example, version 1.4 gives "1.4.0".
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    /// <summary>The sibling hook shim the installer copies into place.</summary>
    public static string HookExeSource => Path.Combine(AppContext.BaseDirectory, "perch-hook.exe");

    public void Start()
    {
        Log.Info($"Perch {Version} starting");
        var scheduler = new DispatcherScheduler(_app.Dispatcher);
        Store = new SessionStore(scheduler, Settings, Stats)
        {
            IsLookingAtAgent = Foreground.IsLookingAt,
        };
        Bridge = new BridgeServer(Store, scheduler, Paths);
        // A bridge failure is stored in BridgeError instead of thrown, so the pill, tray and
        // windows still come up and can show the message.
        try
        {
            Bridge.Start();
        }
        catch (Exception e)
        {
            BridgeError = "Perch couldn't start its local connection: " + e.Message;
            Log.Error(BridgeError);
        }

        // Keep the connected agents' hook exe current with the copy shipped beside the app.
        if (Installer.IsInstalled(AgentKind.Claude) || Installer.IsInstalled(AgentKind.Codex))
        {
            try
            {
                Installer.InstallHookExe(HookExeSource);
            }
            catch (Exception e)
            {
                Log.Error("refresh hook exe: " + e.Message);
            }
        }

        // Pill and Tray are created before the Changed subscription so the handler never finds
        // them unassigned.
        Pill = new PillWindow(this);
        Tray = new TrayIcon(this);
        // Every store change fans out to all surfaces, and the ?. calls skip windows that aren't
        // open.
        Store.Changed += () =>
        {
            Pill.Refresh();
            Tray.Refresh();
            _main?.Refresh();
            _onboarding?.Refresh();
        };
        Store.ApprovalAdded += _ => Pill.ShowApproval();
        Store.Finished += _ => Pill.Nudge();
        Store.Failed += _ => Pill.Nudge();
        Stats.Changed += () => _main?.Refresh();

        Pill.Show();
        Tray.Refresh();
        // DispatcherTimer ticks on the UI thread, so Prune runs there alongside the store's other
        // dispatcher work.
        _pruneTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _pruneTimer.Tick += (_, _) => Store.Prune();
        _pruneTimer.Start();

        // Check for a newer release a few seconds in, then hourly; the check itself runs only when the user has
        // auto-check on, and at most once a day.
        _updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _updateTimer.Tick += (_, _) =>
        {
            // The first tick comes after 10 seconds and switches the interval to an hour;
            // CheckForUpdates enforces its own 24-hour gap, so most hourly ticks return early.
            _updateTimer.Interval = TimeSpan.FromHours(1);
            _ = CheckForUpdates(manual: false);
        };
        _updateTimer.Start();

        Startup.Refresh();
        // Unfinished onboarding takes precedence over the background flag and is always shown.
        if (!Settings.Onboarded)
        {
            ShowOnboarding();
        }
        else if (!_background)
        {
            ShowMainWindow();
        }
    }

    public void Stop()
    {
        // Each teardown step has its own catch so a failure in one still lets the rest run.
        try
        {
            Store?.ReleaseAll();
        }
        catch
        {
        }

        try
        {
            Bridge?.Stop();
        }
        catch
        {
        }

        try
        {
            Tray?.Dispose();
        }
        catch
        {
        }

        Log.Info("Perch stopped");
    }

    /// <summary>
    /// Shutdown is the only way out because Program sets OnExplicitShutdown, and it raises Exit,
    /// which runs Stop.
    /// </summary>
    public void Quit()
    {
        _onboarding?.Close();
        _main?.Close();
        Pill.Close();
        _app.Shutdown();
    }

    public void ShowMainWindow(MainPage? page = null)
    {
        // While onboarding is open, any request for the main window, including one from a second
        // launch, only brings onboarding forward, and the page argument is dropped.
        if (_onboarding is not null)
        {
            _onboarding.Activate();
            return;
        }

        if (_main is null)
        {
            _main = new MainWindow(this);
            _main.Closed += (_, _) => _main = null;
            _main.Show();
        }

        if (page.HasValue)
        {
            _main.Go(page.Value);
        }

        // Activate alone doesn't restore a minimized window, so the state is reset first.
        if (_main.WindowState == wpf.WindowState.Minimized)
        {
            _main.WindowState = wpf.WindowState.Normal;
        }

        _main.Activate();
    }

    public void ShowOnboarding()
    {
        if (_onboarding is null)
        {
            _onboarding = new OnboardingWindow(this);
            // Closing onboarding by any route marks the user onboarded, so it won't reappear on
            // the next launch; the check avoids a redundant save.
            _onboarding.Closed += (_, _) =>
            {
                _onboarding = null;
                if (!Settings.Onboarded)
                {
                    Settings.Onboarded = true;
                    Settings.Save();
                }
            };
            _onboarding.Show();
        }

        _onboarding.Activate();
    }

    // MARK: - install / disconnect an agent

    /// <summary>Installs the hook into <paramref name="agent"/>; returns an error message to show, or null.</summary>
    public string? Connect(AgentKind agent)
    {
        try
        {
            // The shim is copied before Install runs, so the exe is already in place when the
            // agent's hook entry is written.
            Installer.InstallHookExe(HookExeSource);
            Installer.Install(agent);
            Log.Info($"connected {agent}");
            return null;
        }
        catch (Exception e)
        {
            Log.Error($"connect {agent}: {e}");
            // InstallException messages are already meant for the user and are shown as they are;
            // any other error gets the agent's display name prefixed.
            return e is InstallException ? e.Message : $"Couldn't connect {agent.DisplayName()}: {e.Message}";
        }
        finally
        {
            // The refresh runs in finally, on both success and failure, so the UI reflects
            // whatever state the installer left.
            RefreshAll();
        }
    }

    public string? Disconnect(AgentKind agent)
    {
        try
        {
            Installer.Uninstall(agent);
            Log.Info($"disconnected {agent}");
            return null;
        }
        catch (Exception e)
        {
            Log.Error($"disconnect {agent}: {e}");
            return e is InstallException ? e.Message : $"Couldn't disconnect {agent.DisplayName()}: {e.Message}";
        }
        finally
        {
            RefreshAll();
        }
    }

    public void RunDemo()
    {
        Store.RunDemo(Paths.Home);
        // The pill is expanded for six seconds so the demo session's activity is visible without
        // the user opening it.
        Pill.Expand(TimeSpan.FromSeconds(6));
    }

    public void SettingsChanged()
    {
        Settings.Save();
        RefreshAll();
    }

    /// <summary>
    /// The ?. guards let this run before Start has assigned Pill and Tray, or while no window is
    /// open.
    /// </summary>
    public void RefreshAll()
    {
        Pill?.Refresh();
        Tray?.Refresh();
        _main?.Refresh();
        _onboarding?.Refresh();
    }

    // MARK: - update check

    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>Asks the update feed whether there's a newer Windows build. The automatic path checks at most once
    /// a day and only when the user has auto-check on; the manual path says what it found either way.</summary>
    public async Task CheckForUpdates(bool manual)
    {
        // Automatic checks return silently when auto-check is off or the last check was under 24
        // hours ago; for example, a check at 09:00 blocks every hourly tick until 09:00 the next
        // day. Manual checks bypass both conditions.
        if (!manual)
        {
            if (!Settings.AutoCheckUpdates)
            {
                return;
            }

            if (Settings.LastUpdateCheck is { } last && DateTime.Now - last < TimeSpan.FromHours(24))
            {
                return;
            }
        }

        // Listeners are notified before the await so the About view shows the in-progress state
        // right away.
        UpdateStatus = "Checking…";
        UpdateChanged?.Invoke();

        var release = await UpdateFeed.Fetch(Http);
        // The timestamp is saved even when the fetch returns null, so a failed automatic check
        // also waits a day before retrying.
        Settings.LastUpdateCheck = DateTime.Now;
        Settings.Save();
        if (release is null)
        {
            // Automatic failures clear the status quietly; only manual checks report them.
            UpdateStatus = manual ? "Couldn't reach updates.example. Try again later." : "";
        }
        else if (UpdateFeed.IsNewer(release.Version, Version))
        {
            // An automatic check shows the balloon once per newly seen version: finding 2.1 for
            // the first time shows it, and finding 2.1 again the next day stays quiet. A manual
            // check always shows it.
            var wasUnknown = AvailableUpdate?.Version != release.Version;
            AvailableUpdate = release;
            UpdateStatus = $"Perch {release.Version} is out.";
            if (wasUnknown || manual)
            {
                Tray.ShowBalloon($"Perch {release.Version} is out", "Click to download the update.", release.Url.ToString());
            }
        }
        else
        {
            // When the feed isn't newer, any previously found update is cleared.
            AvailableUpdate = null;
            UpdateStatus = $"You're up to date ({Version}).";
        }

        UpdateChanged?.Invoke();
        _main?.Refresh();
    }
}

/// <summary>A <see cref="IScheduler"/> over the WPF dispatcher: posts run at normal priority, delayed actions are
/// dispatcher timers created and started on the dispatcher's thread.</summary>
internal sealed class DispatcherScheduler : IScheduler
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    public DispatcherScheduler(System.Windows.Threading.Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>
    /// BeginInvoke returns immediately, so a Post from any thread queues the action on the UI
    /// thread without waiting for it.
    /// </summary>
    public void Post(Action action) =>
        _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);

    public IDisposable After(TimeSpan delay, Action action)
    {
        System.Windows.Threading.DispatcherTimer StartTimer()
        {
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, _dispatcher)
            {
                Interval = delay,
            };
            timer.Tick += (_, _) =>
            {
                // The timer is stopped before the action runs, making it a one-shot delay.
                timer.Stop();
                action();
            };
            timer.Start();
            return timer;
        }

        // Off the UI thread, a blocking Invoke creates and starts the timer there, so the returned
        // handle always wraps a timer that is already running.
        var started = _dispatcher.CheckAccess()
            ? StartTimer()
            : _dispatcher.Invoke<System.Windows.Threading.DispatcherTimer>(StartTimer);
        return new Stopper(started, _dispatcher);
    }

    private sealed class Stopper : IDisposable
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public Stopper(System.Windows.Threading.DispatcherTimer timer, System.Windows.Threading.Dispatcher dispatcher)
        {
            _timer = timer;
            _dispatcher = dispatcher;
        }

        public void Dispose()
        {
            if (_dispatcher.CheckAccess())
            {
                _timer.Stop();
            }
            else
            {
                // From another thread, Stop is posted at Send, the highest dispatcher priority,
                // and the caller is not blocked.
                _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, (Action)_timer.Stop);
            }
        }
    }
}
