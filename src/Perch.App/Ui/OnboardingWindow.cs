/*
 * Runs a four-page first-run flow inside one window whose progress bar, body and footer are built
 * once and then refilled in place. GoTo records the page index, clears any error and, on the
 * activity page, takes a baseline of real events before calling Build. Build recolours the
 * progress segments, empties the footer and asks the page builder for new content; each builder
 * adds its own footer buttons through Footer. Connect and Disconnect clicks store the controller's
 * returned message and rebuild. Refresh lets outside code redraw only the activity page. Finish
 * applies the startup choice and persists the onboarded flag. UniformGridLite is a small helper
 * that spaces children evenly across one grid row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Perch.App.Platform;
using Perch.Core;

namespace Perch.App.Ui;

/// <summary>First-run flow: hello → connect agents → do one real thing → done.</summary>
internal sealed class OnboardingWindow : Window
{
    /// <summary>
    /// Drives both the number of progress segments and the loop in Build, so it must equal the
    /// number of pages the switch in Build can return (indices 0 to 3).
    /// </summary>
    private const int Steps = 4;
    private readonly AppController _c;
    private readonly ContentControl _body = new();
    private readonly StackPanel _progress = new() { Orientation = Orientation.Horizontal };
    private readonly DockPanel _footer = new() { LastChildFill = false };
    /// <summary>
    /// Current page index; any value the switch does not list falls back to the hello page.
    /// </summary>
    private int _step;
    /// <summary>
    /// RealEventCount captured on entering the activity page; the page counts as seen only once the
    /// live count rises above it, e.g. baseline 5 and the store now at 6.
    /// </summary>
    private int _eventsAtFirstWin;
    /// <summary>
    /// Message returned by the last Connect or Disconnect call; shown under the agent list, and
    /// null hides it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Starts on, and survives page rebuilds because the toggle on the done page is recreated from
    /// this field each time.
    /// </summary>
    private bool _startWithWindows = true;

    public OnboardingWindow(AppController controller)
    {
        _c = controller;
        Title = "Perch";
        Width = 660; Height = 600;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Paper;
        FontFamily = Theme.Body;
        UseLayoutRounding = true;
        // A failure to load the icon is ignored and the window keeps its default icon.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Perch.ico")); } catch { }

        // Four 132-wide segments plus three 6-wide gaps (the first has no left margin) make 546,
        // which fits inside the 580 left by the window width minus the frame's side margins.
        for (int i = 0; i < Steps; i++) _progress.Children.Add(new Border { Height = 4, Width = 132, Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0) });

        var frame = new DockPanel { Margin = new Thickness(40, 36, 40, 32) };
        DockPanel.SetDock(_progress, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        frame.Children.Add(_progress);
        frame.Children.Add(_footer);
        _body.Margin = new Thickness(0, 32, 0, 16);
        // The body is added after the docked progress bar and footer so that, as the last child,
        // it fills the space between them.
        frame.Children.Add(_body);
        Content = frame;
        // Builds the first page; without this the body stays empty until something calls GoTo.
        GoTo(0);
    }

    /// <summary>Rebuild the first-win step when live state changes (e.g. a new agent event arrives).</summary>
    public void Refresh() { if (_step == 2) Build(); }

    private void GoTo(int step)
    {
        // The baseline is retaken on every entry to the activity page, so events from earlier
        // visits never count as a new sighting.
        _step = step;
        _error = null;
        if (step == 2) _eventsAtFirstWin = _c.Store.RealEventCount;
        Build();
    }

    private void Build()
    {
        for (int i = 0; i < Steps; i++)
            ((Border)_progress.Children[i]).Background = i <= _step ? Theme.Sky : Theme.Fog;

        // Every page builder adds its own footer buttons, so the old ones must go first or they
        // would pile up on each rebuild.
        _footer.Children.Clear();
        _body.Content = _step switch
        {
            1 => AgentsStep(),
            2 => FirstWinStep(),
            3 => DoneStep(),
            _ => HelloStep()
        };
    }

    /// <summary>
    /// Back always moves one page down and Skip one page up, whatever onNext does. Primary and Skip
    /// both dock right, and since Primary is added first it sits at the far edge with Skip to its
    /// left.
    /// </summary>
    private void Footer(bool back, string? skip, string next, Action onNext)
    {
        if (back)
        {
            var b = Theme.LinkButton("Back");
            b.Margin = new Thickness(-8, 0, 0, 0);
            b.Click += (_, _) => GoTo(_step - 1);
            DockPanel.SetDock(b, Dock.Left);
            _footer.Children.Add(b);
        }
        var primary = Theme.BrandButton(next);
        primary.Click += (_, _) => onNext();
        DockPanel.SetDock(primary, Dock.Right);
        _footer.Children.Add(primary);
        if (skip is not null)
        {
            var s = Theme.LinkButton(skip);
            s.Margin = new Thickness(0, 0, 12, 0);
            s.Click += (_, _) => GoTo(_step + 1);
            DockPanel.SetDock(s, Dock.Right);
            _footer.Children.Add(s);
        }
    }

    // ----- Step A: Hello -----

    private UIElement HelloStep()
    {
        Footer(back: false, skip: null, next: "Let's go", onNext: () => GoTo(1));
        var pet = Theme.Pet(PetMood.Idle, 96);
        pet.HorizontalAlignment = HorizontalAlignment.Left;
        return Theme.Column(16, pet,
            Theme.Heading("Hi, I'm Perch.", 30),
            Theme.Text("I sit at the top of your screen, keep an eye on Claude Code and Codex, and let you approve what they want to run without switching windows. Setup takes about a minute.", 14, Theme.Graphite));
    }

    // ----- Step B: Connect agents -----

    private UIElement AgentsStep()
    {
        // Next is never blocked, so setup can continue with no agent connected.
        Footer(back: true, skip: null, next: "Next", onNext: () => GoTo(2));
        var col = Theme.Column(10,
            Theme.Heading("Which agents should I watch?", 26),
            Theme.Text("I add a tiny relay to each agent's hooks. If Perch isn't running, your agents work exactly as before. Your old settings are backed up first.", 13.5, Theme.Graphite));

        var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        list.Children.Add(AgentRow(AgentKind.Claude, "Logos/logo-claude.png"));
        list.Children.Add(AgentRow(AgentKind.Codex, "Logos/logo-codex.png"));
        list.Children.Add(SoonRow("ChatGPT", "Coming soon"));
        col.Children.Add(list);

        if (_error is not null)
        {
            var err = Theme.Text(_error, 12.5, Theme.Hot);
            err.Margin = new Thickness(0, 4, 0, 0);
            col.Children.Add(err);
        }

        return col;
    }

    private UIElement AgentRow(AgentKind agent, string logo)
    {
        // Connected takes precedence over present when choosing the status line.
        bool connected = _c.Installer.IsInstalled(agent);
        bool present = _c.Installer.IsAgentPresent(agent);

        var icon = new Image { Source = Theme.Asset(logo), Width = 24, Height = 24, Margin = new Thickness(0, 0, 14, 0) };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.Fant);
        var label = Theme.Column(1,
            Theme.Text(agent.DisplayName(), 14, Theme.Ink, FontWeights.SemiBold),
            Theme.Text(connected ? "Connected" : present ? "Found on this PC" : "Not found yet", 12, Theme.Graphite));
        label.VerticalAlignment = VerticalAlignment.Center;

        Button action;
        if (connected)
        {
            action = Theme.QuietButton("Disconnect");
            // Rebuilding the whole page makes the row reread IsInstalled and swap its button; a
            // null result also clears any earlier error.
            action.Click += (_, _) => { _error = _c.Disconnect(agent); Build(); };
        }
        else
        {
            action = Theme.BrandButton("Connect");
            action.Click += (_, _) => { _error = _c.Connect(agent); Build(); };
        }

        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(action, Dock.Right);
        row.Children.Add(icon);
        row.Children.Add(action);
        // Added last so it fills the space between the left-docked icon and the right-docked
        // button.
        row.Children.Add(label);
        return new Border { Background = Theme.Hex("#F7F7F8"), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 10), Child = row };
    }

    private static UIElement SoonRow(string name, string note)
    {
        var badge = new Border { Background = Theme.Lemon, Padding = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = Theme.Text("SOON", 10, Theme.Ink, FontWeights.Bold, Theme.Mono) };
        var row = new DockPanel();
        DockPanel.SetDock(badge, Dock.Right);
        row.Children.Add(badge);
        var label = Theme.Column(1, Theme.Text(name, 14, Theme.Smoke, FontWeights.SemiBold), Theme.Text(note, 12, Theme.Smoke));
        // The 38 equals the 24-wide agent icon plus its 14 right margin, lining this name up with
        // the agent names above.
        label.Margin = new Thickness(38, 0, 0, 0);
        row.Children.Add(label);
        return new Border { Background = Theme.Hex("#FAFAFB"), Padding = new Thickness(16, 12, 16, 12), Child = row };
    }

    // ----- Step C: Do one thing -----

    private UIElement FirstWinStep()
    {
        var store = _c.Store;
        // Compares against the baseline taken in GoTo; Refresh rebuilds this page so the result
        // changes while the page is open.
        bool saw = store.RealEventCount > _eventsAtFirstWin;
        // Skip is offered only until activity is seen; both Skip and Next lead to the done page.
        Footer(back: true, skip: saw ? null : "Skip", next: "Next", onNext: () => GoTo(3));

        var head = new DockPanel();
        // Until activity is seen, the pet mirrors the store's current mood.
        var pet = Theme.Pet(saw ? PetMood.Done : store.Mood, 80);
        DockPanel.SetDock(pet, Dock.Left);
        head.Children.Add(pet);
        var msg = Theme.Column(8,
            Theme.Heading(saw ? "I saw it!" : "Now run anything in Claude Code.", 26),
            Theme.Text(saw
                ? SawLine(store)
                : "Ask it anything in a new session. I'll light up the moment it starts. No agent handy? Play a demo instead.", 13.5, Theme.Graphite));
        msg.Margin = new Thickness(18, 0, 0, 0);
        msg.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(msg);

        var col = Theme.Column(20, head);
        if (!saw)
        {
            var demo = Theme.QuietButton("Play a demo in the pill");
            // Starting the demo leaves the page unchanged; the page changes only through a
            // rebuild.
            demo.Click += (_, _) => _c.RunDemo();
            col.Children.Add(demo);
            col.Children.Add(Theme.Text("Already had Claude Code open? Start a new session (or type /exit and run claude again) so it picks up Perch's hooks.", 12, Theme.Graphite));
        }
        return col;
    }

    private static string SawLine(SessionStore store)
    {
        // Prefer an agent session over the onboarding demo if both exist.
        var s = store.SortedSessions.FirstOrDefault(x => !x.SessionId.StartsWith("perch-demo", StringComparison.Ordinal));
        return s is null
            ? "That's it. Whenever an agent works, asks or finishes, the pill at the top of your screen shows it."
            : $"{s.Agent.DisplayName()} in {s.Project} is {s.State.Label().ToLowerInvariant()}. Hover the pill at the top of your screen to see it.";
    }

    // ----- Step D: Done -----

    private UIElement DoneStep()
    {
        // No Back here, so the only footer action is Finish.
        Footer(back: false, skip: null, next: "Finish", onNext: Finish);
        var pet = Theme.Pet(PetMood.Done, 96);
        pet.HorizontalAlignment = HorizontalAlignment.Left;

        var toggle = new ToggleSwitch(_startWithWindows);
        // The choice is only stored; it takes effect when Finish runs.
        toggle.Toggled += v => _startWithWindows = v;
        var toggleRow = Theme.Row(12, toggle,
            Theme.Text("Start Perch with Windows", 13.5, Theme.Ink));

        return Theme.Column(16, pet,
            Theme.Heading("All set.", 30),
            Theme.Text("I'll sit at the top of your screen. Hover me to see your agents. Right-click the bird in your taskbar tray for settings.", 14, Theme.Graphite),
            toggleRow);
    }

    private void Finish()
    {
        // Applies the startup setting first, then marks onboarding done and saves, closes this
        // window, and only then expands the pill for three seconds.
        Startup.Set(_startWithWindows);
        _c.Settings.Onboarded = true;
        _c.Settings.Save();
        Close();
        _c.Pill.Expand(TimeSpan.FromSeconds(3));
    }
}

/// <summary>Lays <c>columns</c> equal-width cells in a single row (1* columns separated by fixed-width gap columns). Adding more children than
/// there are columns is a no-op, so callers must match the child count to the column count.</summary>
internal sealed class UniformGridLite
{
    /// <summary>
    /// Each gap column sits between two star columns, so n columns produce 2n−1 definitions.
    /// </summary>
    public Grid Panel { get; } = new();
    private readonly int _columns;
    private readonly double _gap;
    /// <summary>
    /// Number of children placed so far; also the logical column for the next child.
    /// </summary>
    private int _count;

    public UniformGridLite(int columns, double gap)
    {
        _columns = columns;
        _gap = gap;
        for (int i = 0; i < columns; i++)
        {
            // Gap columns are inserted only before the second and later star columns, so there is
            // no gap at either edge.
            if (i > 0) Panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            Panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
    }

    public void Add(UIElement e)
    {
        if (_count >= _columns) return;
        // Star columns occupy the even grid indices, so logical cell k goes to grid column 2k;
        // with three columns the third child lands in grid column 4.
        Grid.SetColumn(e, _count * 2);
        Panel.Children.Add(e);
        _count++;
    }
}
