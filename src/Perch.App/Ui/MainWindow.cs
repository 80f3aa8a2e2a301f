/*
 * Builds the main window in code: a fixed sidebar with a pet, a summary line and five nav buttons,
 * next to a scrolling area whose page is rebuilt from scratch every time. Go records the current
 * page, restyles the nav buttons and calls Build, which refreshes the sidebar and swaps in a
 * freshly built page. Pages read live state from the AppController and write changes back through
 * it. Refresh handles outside changes: it updates the sidebar at once and, on Home and Agents,
 * rebuilds through a timer that waits for the mouse to be released.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Perch.Core;

namespace Perch.App.Ui;

/// <summary>
/// The main window: a sidebar of pages, with Home showing what the agents are
/// doing right now and the remaining pages reached from the sidebar.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Shared by every page: it supplies sessions, settings, installer state, stats and update
    /// info, and the buttons call its actions.
    /// </summary>
    private readonly AppController _c;
    /// <summary>
    /// Host for the current page; Build replaces its Content wholesale rather than updating
    /// existing controls in place.
    /// </summary>
    private readonly ContentControl _page = new();
    /// <summary>
    /// Filled by AddNav, one button per page, so Go can restyle every button when the selection
    /// changes.
    /// </summary>
    private readonly Dictionary<MainPage, Button> _nav = new();
    /// <summary>
    /// The sidebar pet and summary are kept as fields so Refresh and Build can update them without
    /// rebuilding the sidebar.
    /// </summary>
    private readonly Image _sidePet;
    private readonly TextBlock _sideSummary;
    /// <summary>
    /// Set only by Go; Build picks the page from it, and Refresh and OnUpdateChanged use it to
    /// decide whether to rebuild.
    /// </summary>
    private MainPage _current;
    /// <summary>
    /// Message from the last Connect or Disconnect call, shown on the Agents page. Null means
    /// nothing to show. It survives rebuilds until the next such call overwrites it.
    /// </summary>
    private string? _agentError;

    public MainWindow(AppController controller)
    {
        _c = controller;
        Title = "Perch";
        Width = 880;
        Height = 720;
        MinWidth = 760;
        MinHeight = 560;
        Background = Theme.Paper;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Theme.Body;
        UseLayoutRounding = true;
        // Creating the icon from the pack URI can throw, for example when the asset is missing;
        // the window still opens without it.
        try
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/Assets/Perch.ico", UriKind.Absolute));
        }
        catch { /* the taskbar keeps the default icon */ }

        // Starts idle; Refresh and Build later swap its Source to the sprite for the store's
        // current mood.
        _sidePet = Theme.Pet(PetMood.Idle, 36);
        _sideSummary = Theme.OneLine(Theme.Text("", 11.5, Theme.Graphite));
        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(14, 18, 14, 18)
        };
        brand.Children.Add(_sidePet);
        var brandText = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(Theme.Text("Perch", 15, Theme.Ink, FontWeights.ExtraBold, Theme.Display));
        brandText.Children.Add(_sideSummary);
        brand.Children.Add(brandText);

        // The order of these calls is the on-screen order of the sidebar buttons; each call also
        // registers its button in _nav.
        var nav = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
        AddNav(nav, MainPage.Home, "\uE80F", "Home");
        AddNav(nav, MainPage.Agents, "\uE756", "Agents");
        AddNav(nav, MainPage.Pill, "\uEA8F", "Pill & alerts");
        AddNav(nav, MainPage.Voice, "\uE720", "Voice");
        AddNav(nav, MainPage.About, "\uE946", "About & updates");

        var sideNote = new Border
        {
            BorderBrush = Theme.Hex("#C9C9CF"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(12),
            Child = Theme.Column(4,
                Theme.Text("Move the pill", 12.5, Theme.Ink, FontWeights.SemiBold),
                Theme.Text("Drag it along the top of your screen. It remembers where you leave it.", 11.5, Theme.Graphite))
        };

        // LastChildFill is off so the bottom-docked note stays at the bottom instead of stretching
        // over the gap under the nav.
        var sidebar = new DockPanel { Background = Theme.Sidebar, Width = 210, LastChildFill = false };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(nav, Dock.Top);
        DockPanel.SetDock(sideNote, Dock.Bottom);
        sidebar.Children.Add(brand);
        sidebar.Children.Add(nav);
        sidebar.Children.Add(sideNote);

        // Horizontal scrolling is disabled so page content is measured to the window width and
        // text wraps instead of growing sideways.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _page,
            Padding = new Thickness(32, 28, 32, 28)
        };

        // The scroll viewer is added last with no dock, so the panel's default LastChildFill gives
        // it all the space right of the sidebar and divider.
        var root = new DockPanel();
        var divider = new Border { Width = 1, Background = Theme.Line };
        DockPanel.SetDock(sidebar, Dock.Left);
        DockPanel.SetDock(divider, Dock.Left);
        root.Children.Add(sidebar);
        root.Children.Add(divider);
        root.Children.Add(scroll);
        Content = root;

        // Debounce for Refresh. Refresh starts the timer, and the tick stops it and rebuilds. A
        // Refresh with the mouse up rebuilds about 400 ms later. If the left button is held, the
        // tick returns early without stopping, so the check repeats every 400 ms until release.
        _refreshSoon = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _refreshSoon.Tick += (_, _) =>
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) return; // don't move buttons under a click
            _refreshSoon.Stop();
            Build();
        };

        // Removed again on Closed so the controller stops calling into the closed window and no
        // longer holds a reference to it.
        _c.UpdateChanged += OnUpdateChanged;
        Closed += (_, _) => _c.UpdateChanged -= OnUpdateChanged;

        // Renders Home and marks its button selected, so the window opens with content and a
        // highlighted nav entry.
        Go(MainPage.Home);
    }

    /// <summary>
    /// Update info is shown only on About, so the other pages ignore this event.
    /// </summary>
    private void OnUpdateChanged()
    {
        if (_current == MainPage.About) Build();
    }

    /// <summary>
    /// Builds one sidebar entry. The glyph sits in a fixed 22-pixel column so all labels line up.
    /// The row sits in a transparent flat button that stretches across the sidebar with
    /// left-aligned content.
    /// </summary>
    private void AddNav(StackPanel nav, MainPage page, string glyph, string label)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = Theme.Icons,
            FontSize = 14,
            Width = 22,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Ink
        });
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13.5,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        var button = Theme.FlatButton(row, Theme.Transparent, Theme.Ink, null, 6, new Thickness(10, 8, 10, 8), 13, FontWeights.Normal);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 1, 0, 1);
        // The glyph is decoration; the name is what a screen reader should say.
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => Go(page);
        nav.Children.Add(button);
        // Keyed by page, so adding the same page twice would replace the earlier button here and
        // Go would no longer restyle that one.
        _nav[page] = button;
    }

    /// <summary>
    /// Public so other code can switch pages. The chosen page's button gets the paper background, a
    /// 1-pixel border and semibold text, and every other button is reset, so exactly one looks
    /// selected. It always rebuilds, even if the page was already showing.
    /// </summary>
    public void Go(MainPage page)
    {
        _current = page;
        foreach (var (p, b) in _nav)
        {
            var selected = p == page;
            b.Background = selected ? Theme.Paper : Theme.Transparent;
            b.BorderBrush = selected ? Theme.Line : Theme.Transparent;
            b.BorderThickness = new Thickness(selected ? 1 : 0);
            b.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
        Build();
    }

    /// <summary>
    /// The sidebar updates on every call. The page is rebuilt only for Home and Agents, the pages
    /// that show session and installer state, so toggles and combo boxes on the other pages are not
    /// recreated under the user.
    /// </summary>
    public void Refresh()
    {
        _sidePet.Source = Theme.Sprite(_c.Store.Mood);
        _sideSummary.Text = _c.Store.SummaryLine;
        // Keep a live view live, but not while the person is pressing something:
        // rebuilding the page under their cursor eats the click. If we are busy,
        // settle shortly after instead.
        if ((_current == MainPage.Home || _current == MainPage.Agents) && !_refreshSoon.IsEnabled)
            _refreshSoon.Start();
    }

    /// <summary>
    /// Created in the constructor; Refresh is the only code that starts it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refreshSoon;

    /// <summary>
    /// Re-reads mood and summary as well, so a page switch never shows a stale sidebar. It then
    /// discards the old page and builds a new one, which drops focus and any in-progress input on
    /// the old controls. Values not listed fall back to Home.
    /// </summary>
    private void Build()
    {
        _sidePet.Source = Theme.Sprite(_c.Store.Mood);
        _sideSummary.Text = _c.Store.SummaryLine;
        _page.Content = _current switch
        {
            MainPage.Agents => AgentsPage(),
            MainPage.Pill => PillPage(),
            MainPage.Voice => VoicePage(),
            MainPage.About => AboutPage(),
            _ => HomePage()
        };
    }

    /// <summary>
    /// Sets the margin and returns the same element, so callers can style and add it in one
    /// expression.
    /// </summary>
    private static T Spaced<T>(T element, Thickness margin) where T : FrameworkElement
    {
        element.Margin = margin;
        return element;
    }

    /// <summary>
    /// Same fluent pattern as Spaced, for vertical centring inside rows.
    /// </summary>
    private static T Centered<T>(T element) where T : FrameworkElement
    {
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    // --- Home ---

    private UIElement HomePage()
    {
        var store = _c.Store;
        var page = new StackPanel();
        // Headline also returns "All quiet" when nothing is working, waiting or done, so this
        // check only short-cuts the case with no sessions and no approvals at all.
        var headline = store.SortedSessions.Count == 0 && store.Approvals.Count == 0 ? "All quiet" : Headline(store);
        // How many of the two supported agent kinds have hooks installed, from 0 to 2. It picks
        // the hint below and decides whether the connect banner appears.
        var watching = new[] { AgentKind.Claude, AgentKind.Codex }.Count(a => _c.Installer.IsInstalled(a));
        string hint;
        // Pluralises by count: 1 session gives "watching 1 agent", and 3 give "watching 3 agents".
        if (store.SortedSessions.Count != 0)
            hint = $"Perch is watching {store.SortedSessions.Count} agent{(store.SortedSessions.Count == 1 ? "" : "s")}. Hover the pill any time.";
        else
            hint = watching == 0
                ? "Connect Claude Code or Codex and Perch will show what they're doing."
                : "Perch is watching. Start an agent and I'll light up in the pill.";

        // --- Headline: pet + sentence ---
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 24) };
        var pet = Theme.Pet(store.Mood, 76);
        DockPanel.SetDock(pet, Dock.Left);
        head.Children.Add(pet);
        var words = Theme.Column(4,
            Theme.Heading(headline, 26),
            Theme.Text(hint, 13.5, Theme.Graphite));
        words.Margin = new Thickness(18, 0, 0, 0);
        words.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(words);
        page.Children.Add(head);

        // Controller bridge errors appear in the hot colour directly under the headline.
        if (_c.BridgeError is { } bridgeError)
            page.Children.Add(Spaced(Theme.Text(bridgeError, 13, Theme.Hot), new Thickness(0, 0, 0, 16)));

        // The banner's button only switches to the Agents page; connecting happens there.
        if (watching == 0)
        {
            var connect = Theme.BrandButton("Connect agents");
            connect.Click += (_, _) => Go(MainPage.Agents);
            page.Children.Add(new Border
            {
                Background = Theme.Hex("#FFF6DA"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 24),
                Child = Theme.Column(10,
                    Theme.Text("Perch isn't connected to any agents yet.", 13.5, Theme.Ink, FontWeights.SemiBold),
                    connect)
            });
        }

        page.Children.Add(Theme.Label("Right now"));
        var rows = new StackPanel();
        // All pending approvals are listed first. Sessions follow, capped at the first eight in
        // the store's sort order so the card stays short.
        foreach (var request in store.Approvals) AddRow(rows, ApprovalRow(request));
        foreach (var session in store.SortedSessions.Take(8)) AddRow(rows, SessionRow(session));
        // Placeholder row when there are neither approvals nor sessions.
        if (rows.Children.Count == 0)
            rows.Children.Add(Spaced(Theme.Text("Nothing running right now.", 13, Theme.Graphite), new Thickness(16, 14, 16, 14)));
        page.Children.Add(Theme.Card(rows));

        // The two real agents get a chip whose dot shows installed state; the null entries draw as
        // "coming soon" chips without a dot.
        var chips = new WrapPanel { Margin = new Thickness(0) };
        chips.Children.Add(Chip("Claude Code", _c.Installer.IsInstalled(AgentKind.Claude)));
        chips.Children.Add(Chip("Codex", _c.Installer.IsInstalled(AgentKind.Codex)));
        chips.Children.Add(Chip("Claude app · coming soon", null));
        chips.Children.Add(Chip("ChatGPT · coming soon", null));
        page.Children.Add(Spaced(Theme.Label("Connected"), new Thickness(0, 24, 0, 8)));
        page.Children.Add(chips);

        page.Children.Add(Spaced(Theme.Label("Today"), new Thickness(0, 24, 0, 8)));
        var tiles = new UniformGridLite(3, 12);
        // Finished and approved counts come from Stats for today; the third tile counts sessions
        // in the store right now.
        tiles.Add(Tile(_c.Stats.Today(Stats.Kind.TasksDone), "tasks finished today"));
        tiles.Add(Tile(_c.Stats.Today(Stats.Kind.Approvals), "approved from the pill"));
        tiles.Add(Tile(store.SortedSessions.Count, "agents running now"));
        page.Children.Add(tiles.Panel);

        return page;
    }

    /// <summary>
    /// Builds a summary from the counts. For example, 2 working and 1 waiting gives "2 working, 1
    /// needs you", and 3 waiting gives "3 need you". The done count is used only when nothing is
    /// working or waiting. With all three at zero the result is "All quiet".
    /// </summary>
    private static string Headline(SessionStore s)
    {
        var parts = new List<string>();
        if (s.WorkingCount > 0) parts.Add($"{s.WorkingCount} working");
        if (s.NeedsYouCount > 0) parts.Add($"{s.NeedsYouCount} need{(s.NeedsYouCount == 1 ? "s" : "")} you");
        if (parts.Count == 0 && s.DoneCount > 0) parts.Add($"{s.DoneCount} done");
        return parts.Count == 0 ? "All quiet" : string.Join(", ", parts);
    }

    /// <summary>
    /// Adds a divider before every row except the first, so dividers only ever sit between rows.
    /// </summary>
    private static void AddRow(StackPanel rows, UIElement row)
    {
        if (rows.Children.Count > 0) rows.Children.Add(Theme.Divider());
        rows.Children.Add(row);
    }

    /// <summary>
    /// Allow and Deny pass this request's Id and the decision straight to the store. The row does
    /// not remove itself; it goes away only when the page is next rebuilt.
    /// </summary>
    private UIElement ApprovalRow(ApprovalRequest r)
    {
        // A row with the project and command that answers right here.
        var grid = RowGrid();
        AddCell(grid, 0, Theme.Square(Theme.Lemon, 9));

        var text = Theme.Column(2,
            Theme.OneLine(Theme.Text(r.Project, 13.5, Theme.Ink, FontWeights.SemiBold)),
            Theme.OneLine(Theme.Text($"{r.Agent.DisplayName()} · wants to run {r.Tool}: {r.Detail.OneLine(80)}", 12, Theme.Graphite)));
        AddCell(grid, 1, text);

        var allow = Theme.FlatButton("Allow", Theme.Sky, Theme.Deep, Theme.Deep, 2, new Thickness(14, 5, 14, 5), 13);
        allow.BorderThickness = new Thickness(2);
        allow.Click += (_, _) => _c.Store.Resolve(r.Id, ApprovalDecision.Allow);
        var deny = Theme.QuietButton("Deny");
        deny.Click += (_, _) => _c.Store.Resolve(r.Id, ApprovalDecision.Deny);
        var action = Theme.Row(8, allow, deny,
            Centered(Theme.Text("Needs you", 12, Theme.NeedsYouOnLight, FontWeights.SemiBold)));
        AddCell(grid, 2, action);
        return grid;
    }

    /// <summary>
    /// Same three-column layout as approval rows: state-coloured dot, project over source and
    /// detail, then age and state label.
    /// </summary>
    private UIElement SessionRow(AgentSession s)
    {
        var grid = RowGrid();
        AddCell(grid, 0, Theme.Square(Theme.StateDot(s.State), 9));

        var text = Theme.Column(2,
            Theme.OneLine(Theme.Text(s.Project, 13.5, Theme.Ink, FontWeights.SemiBold)),
            Theme.OneLine(Theme.Text(s.SourceName + " · " + s.Detail, 12, Theme.Graphite)));
        AddCell(grid, 1, text);

        var meta = Theme.Row(12,
            Centered(Theme.Text(Ago(s.UpdatedAt), 12, Theme.Graphite)),
            Centered(Theme.Text(s.State.Label(), 12, Theme.StateColor(s.State, onDark: false), FontWeights.SemiBold)));
        AddCell(grid, 2, meta);
        return grid;
    }

    /// <summary>
    /// Measured against local time, so UpdatedAt is expected in local time. The casts truncate: 90
    /// s gives "1 min ago" and 150 minutes gives "2 h ago". Past a day it keeps counting hours, for
    /// example "30 h ago". A future time gives a negative span, which also lands in "just now".
    /// </summary>
    private static string Ago(DateTime t)
    {
        var span = DateTime.Now - t;
        if (span.TotalSeconds < 60) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        return $"{(int)span.TotalHours} h ago";
    }

    /// <summary>
    /// Shared row layout: a fixed 22-pixel marker column, a star column for text that takes the
    /// spare width, and an auto column for actions. AgentRow widens column 0 and the toggle rows
    /// collapse it.
    /// </summary>
    private static Grid RowGrid()
    {
        var grid = new Grid { Margin = new Thickness(16, 12, 16, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        return grid;
    }

    /// <summary>
    /// Centres each cell vertically. Column 0 is also left-aligned, and column 2 gets a 12-pixel
    /// left margin that overwrites any margin the element already had.
    /// </summary>
    private static void AddCell(Grid g, int col, UIElement e)
    {
        if (e is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            if (col == 0) fe.HorizontalAlignment = HorizontalAlignment.Left;
            if (col == 2) fe.Margin = new Thickness(12, 0, 0, 0);
        }
        Grid.SetColumn(e, col);
        g.Children.Add(e);
    }

    /// <summary>
    /// A null installed flag means a "coming soon" chip: no dot, muted text, a lighter border and the
    /// paper background. True or false draws a green or grey dot. A corner radius of 999 fully
    /// rounds the ends at any chip height.
    /// </summary>
    private static UIElement Chip(string text, bool? installed)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (installed != null)
            content.Children.Add(Spaced(Theme.Square(installed.Value ? Theme.Lime : Theme.Hex("#C9C9CF"), 7), new Thickness(0, 0, 7, 0)));
        content.Children.Add(Theme.Text(text, 12.5, installed == null ? Theme.Smoke : Theme.Ink));
        return new Border
        {
            BorderBrush = installed == null ? Theme.Hex("#D7D9DE") : Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(11, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 8),
            Background = installed == null ? Theme.Paper : Theme.Hex("#FAFAFB"),
            Child = content
        };
    }

    /// <summary>
    /// One stat tile: a large number over a short caption.
    /// </summary>
    private static UIElement Tile(int number, string caption) =>
        new Border
        {
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
            Child = Theme.Column(2,
                Theme.Text(number.ToString(), 22, Theme.Ink, FontWeights.ExtraBold, Theme.Display),
                Theme.Text(caption, 12, Theme.Graphite))
        };

    // --- Agents ---

    private UIElement AgentsPage()
    {
        var page = new StackPanel();
        page.Children.Add(Theme.Heading("Agents", 26));
        page.Children.Add(Spaced(Theme.Text(
            "Perch adds a tiny relay to each agent's hooks. If Perch isn't running, your agents work exactly as before. Your old settings are backed up first.",
            13.5, Theme.Graphite), new Thickness(0, 6, 0, 20)));

        var rows = new StackPanel();
        AddRow(rows, AgentRow(AgentKind.Claude, "Assets/Logos/logo-claude.png"));
        AddRow(rows, AgentRow(AgentKind.Codex, "Assets/Logos/logo-codex.png"));
        page.Children.Add(Theme.Card(rows));

        // Shown on every rebuild until another Connect or Disconnect replaces it, so an earlier
        // failure stays visible while the user looks at the page.
        if (_agentError is { } error)
            page.Children.Add(Spaced(Theme.Text(error, 13, Theme.Hot), new Thickness(0, 12, 0, 0)));

        // The hint appears only once the Codex kind is connected. Its wording depends on the
        // installer's CodexHooksDisabled flag: either turn hooks on in the config, or approve them
        // once inside the agent.
        if (_c.Installer.IsInstalled(AgentKind.Codex))
            page.Children.Add(Spaced(Theme.Text(
                _c.Installer.CodexHooksDisabled
                    ? "Codex hooks are switched off in ~/.codex/config.toml. Turn them on so Perch can see Codex."
                    : "Codex asks you to trust new hooks once: run /hooks inside Codex and approve Perch's.",
                12.5, Theme.Graphite), new Thickness(0, 12, 0, 0)));

        page.Children.Add(Spaced(Theme.Label("Coming to Windows"), new Thickness(0, 28, 0, 8)));
        var later = new WrapPanel();
        foreach (var app in new[] { "Claude desktop app", "claude.ai in Chrome", "ChatGPT" })
            later.Children.Add(Chip(app, null));
        page.Children.Add(later);

        var folder = Theme.LinkButton("Open backups folder", Theme.SkyShade);
        folder.Margin = new Thickness(-8, 20, 0, 0);
        // Opens the controller's backups directory through the same Launcher used for web links.
        folder.Click += (_, _) => Perch.App.Platform.Launcher.Open(_c.Paths.BackupsDir);
        page.Children.Add(folder);

        return page;
    }

    /// <summary>
    /// Column 0 widens to 40 pixels to fit the 26-pixel logo. The logo path loses its "Assets/"
    /// prefix before going to Theme.Asset, and high-quality scaling keeps the downscaled image
    /// smooth.
    /// </summary>
    private UIElement AgentRow(AgentKind agent, string logo)
    {
        var grid = RowGrid();
        // Agent rows: logo, name, connected state, action. The logo anchors the row.
        grid.ColumnDefinitions[0].Width = new GridLength(40);
        var logoImage = new System.Windows.Controls.Image
        {
            Source = Theme.Asset(logo.Replace("Assets/", "")),
            Width = 26,
            Height = 26
        };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(logoImage,
            System.Windows.Media.BitmapScalingMode.HighQuality);
        AddCell(grid, 0, logoImage);

        var installed = _c.Installer.IsInstalled(agent);
        var present = _c.Installer.IsAgentPresent(agent);
        // Installed wins. Otherwise IsAgentPresent picks between the found and not-found texts,
        // and Connect is offered in both cases.
        var state = installed ? "Connected" : present ? "Found on this PC" : "Not found on this PC (you can still connect it)";
        AddCell(grid, 1, Theme.Column(2,
            Theme.Text(agent.DisplayName(), 14, Theme.Ink, FontWeights.SemiBold),
            Theme.Text(state, 12, installed ? Theme.DoneOnLight : Theme.Graphite)));

        Button button;
        // Both buttons store the controller's returned message, where null clears an earlier
        // error, and then rebuild so the row flips between Connect and Disconnect.
        if (installed)
        {
            button = Theme.QuietButton("Disconnect");
            button.Click += (_, _) => { _agentError = _c.Disconnect(agent); Build(); };
        }
        else
        {
            button = Theme.BrandButton("Connect");
            button.Click += (_, _) => { _agentError = _c.Connect(agent); Build(); };
        }
        AddCell(grid, 2, button);
        return grid;
    }

    // --- Pill & alerts ---

    private UIElement PillPage()
    {
        // Each toggle writes its value into the shared settings object and calls SettingsChanged
        // so the controller can act on it. The page is not rebuilt; the switch already shows the
        // new state.
        var s = _c.Settings;
        var page = new StackPanel();
        page.Children.Add(Theme.Heading("Pill & alerts", 26));
        page.Children.Add(Spaced(Theme.Text("The pill sits at the top of your screen and opens when an agent needs you.",
            13.5, Theme.Graphite), new Thickness(0, 6, 0, 20)));

        var rows = new StackPanel();
        AddRow(rows, ToggleRow("Answer approvals from the pill", "Allow or Deny what Claude Code and Codex want to run, without switching windows.",
            s.ApproveFromPerch, v => { s.ApproveFromPerch = v; _c.SettingsChanged(); }));
        AddRow(rows, ToggleRow("Hand approvals back when I'm in my terminal", "If your terminal or editor is already in front, the agent asks you there instead.",
            s.ReleaseWhenLookingAtAgent, v => { s.ReleaseWhenLookingAtAgent = v; _c.SettingsChanged(); }));
        AddRow(rows, WaitRow());
        AddRow(rows, ToggleRow("Pop open when an agent finishes", "A quick look at what's done, then it tucks back in.",
            s.AnnounceDone, v => { s.AnnounceDone = v; _c.SettingsChanged(); }));
        AddRow(rows, ToggleRow("Tuck the pill away when idle", "Slides up to a thin sliver after a few seconds. Hover the top edge to bring it back.",
            s.AutoHide, v => { s.AutoHide = v; _c.SettingsChanged(); }));
        // Start-with-Windows lives outside Settings. It is read from Startup.IsEnabled when the
        // page is built and written through Startup.Set, followed by RefreshAll rather than
        // SettingsChanged.
        AddRow(rows, ToggleRow("Start Perch with Windows", "Perch starts quietly when you sign in.",
            Perch.App.Platform.Startup.IsEnabled,
            v => { Perch.App.Platform.Startup.Set(v); _c.RefreshAll(); }));
        page.Children.Add(Theme.Card(rows));

        var reset = Theme.QuietButton("Move the pill back to the centre");
        reset.Margin = new Thickness(0, 16, 0, 0);
        // Sets PillPosition to 0.5, which this button calls the centre, saves, then expands the
        // pill for two seconds so the user sees where it went.
        reset.Click += (_, _) => { s.PillPosition = 0.5; _c.SettingsChanged(); _c.Pill.Expand(TimeSpan.FromSeconds(2)); };
        page.Children.Add(reset);

        return page;
    }

    /// <summary>
    /// Column 0 collapses to zero because toggle rows have no marker. The callback runs on each
    /// Toggled event with the new value.
    /// </summary>
    private static UIElement ToggleRow(string title, string detail, bool on, Action<bool> changed)
    {
        var grid = RowGrid();
        grid.ColumnDefinitions[0].Width = new GridLength(0);
        AddCell(grid, 1, Theme.Column(2,
            Theme.Text(title, 13.5, Theme.Ink, FontWeights.SemiBold),
            Theme.Text(detail, 12, Theme.Graphite)));
        var toggle = new ToggleSwitch(on);
        toggle.Toggled += changed;
        AddCell(grid, 2, toggle);
        return grid;
    }

    /// <summary>
    /// Offers four fixed waits in seconds. The saved value picks the entry within one second of it,
    /// so 120 selects "2 minutes". A value matching none, such as 90, shows "2 minutes" but stays
    /// saved unchanged until the user picks an option.
    /// </summary>
    private UIElement WaitRow()
    {
        var grid = RowGrid();
        grid.ColumnDefinitions[0].Width = new GridLength(0);
        AddCell(grid, 1, Theme.Column(2,
            Theme.Text("Wait for my answer", 13.5, Theme.Ink, FontWeights.SemiBold),
            Theme.Text("After this, the agent asks you itself.", 12, Theme.Graphite)));

        var options = new[] { ("1 minute", 60.0), ("2 minutes", 120.0), ("5 minutes", 300.0), ("9 minutes", 540.0) };
        var box = new ComboBox { Width = 130, FontSize = 13 };
        foreach (var (label, _) in options) box.Items.Add(label);
        var selected = Array.FindIndex(options, o => Math.Abs(o.Item2 - _c.Settings.ApprovalWaitSeconds) < 1);
        box.SelectedIndex = selected >= 0 ? selected : 1;
        // Subscribed after the initial selection is set, so choosing the starting entry does not
        // write a setting back.
        box.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected; returning early keeps options from
            // being indexed with -1.
            if (box.SelectedIndex < 0) return;
            _c.Settings.ApprovalWaitSeconds = options[box.SelectedIndex].Item2;
            _c.SettingsChanged();
        };
        AddCell(grid, 2, box);
        return grid;
    }

    // --- Voice ---

    private UIElement VoicePage()
    {
        // Static placeholder page: nothing on it reads or changes app state.
        var page = new StackPanel();
        page.Children.Add(Theme.Heading("Voice", 26));
        var note = new Border
        {
            Background = Theme.Hex("#FAFAFB"),
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 20, 0, 0)
        };
        var row = new DockPanel();
        var pet = Theme.Pet(PetMood.Thinking, 64);
        DockPanel.SetDock(pet, Dock.Left);
        row.Children.Add(pet);
        row.Children.Add(Spaced(Theme.Column(6,
                Theme.Text("Voice and screen help are coming to Windows.", 15, Theme.Ink, FontWeights.SemiBold),
                Theme.Text("On the Mac you hold two keys, ask out loud, and Perch answers with your own Claude Code and points at your screen. The Windows version (Ctrl + Alt) is next on the list.",
                    13, Theme.Graphite)), new Thickness(18, 0, 0, 0)));
        note.Child = row;
        page.Children.Add(note);
        return page;
    }

    // --- About ---

    private UIElement AboutPage()
    {
        var page = new StackPanel();

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
        var pet = Theme.Pet(PetMood.Done, 64);
        DockPanel.SetDock(pet, Dock.Left);
        head.Children.Add(pet);
        var words = Theme.Column(2,
            Theme.Heading("Perch for Windows", 24),
            Theme.Text("Version " + AppController.Version, 13, Theme.Graphite));
        words.Margin = new Thickness(16, 0, 0, 0);
        words.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(words);
        page.Children.Add(head);

        page.Children.Add(Theme.Label("Updates"));
        var updateButton = Theme.QuietButton("Check now");
        // manual: true marks a user-started check. This page redraws with the outcome when the
        // controller raises UpdateChanged, via OnUpdateChanged.
        updateButton.Click += (_, _) => _c.CheckForUpdates(manual: true);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // A download button appears only when the controller reports an available update. It opens
        // the update's Url through Launcher and installs nothing itself.
        if (_c.AvailableUpdate is { } update)
        {
            var download = Theme.BrandButton("Download " + update.Version);
            download.Click += (_, _) => Perch.App.Platform.Launcher.Open(update.Url.ToString());
            download.Margin = new Thickness(0, 0, 12, 0);
            actions.Children.Add(download);
        }
        actions.Children.Add(updateButton);
        var box = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        box.Children.Add(actions);
        var updateText = Spaced(Theme.Text(_c.UpdateStatus, 13, Theme.Graphite), new Thickness(0, 10, 0, 0));
        // Status text is added only when it is non-empty, so an empty status leaves no blank gap.
        if (_c.UpdateStatus.Length > 0) box.Children.Add(updateText);
        // Only the first four note lines are listed, each as a bullet.
        if (_c.AvailableUpdate is { Notes: { Length: > 0 } notes })
        {
            foreach (var line in notes.Take(4))
                box.Children.Add(Spaced(Theme.Text("• " + line, 12.5, Theme.Graphite), new Thickness(0, 4, 0, 0)));
        }
        var card = new StackPanel();
        card.Children.Add(box);
        card.Children.Add(Theme.Divider());
        card.Children.Add(ToggleRow("Check for updates automatically", "Once a day. Perch never installs anything by itself; it tells you and opens the download.",
            _c.Settings.AutoCheckUpdates, v => { _c.Settings.AutoCheckUpdates = v; _c.SettingsChanged(); }));
        page.Children.Add(Theme.Card(card));

        page.Children.Add(Spaced(Theme.Label("More"), new Thickness(0, 24, 0, 8)));
        var links = new WrapPanel();
        links.Children.Add(Link("homepage.example", "https://homepage.example"));
        links.Children.Add(Link("Privacy", "https://homepage.example/privacy.html"));
        links.Children.Add(Link("Release notes", "https://homepage.example/releases.html"));
        // The last link opens a local folder path through the same Launcher call the web links
        // use.
        links.Children.Add(Link("Open Perch's folder", _c.Paths.PerchDir));
        page.Children.Add(links);

        var reset = Theme.QuietButton("Remove Perch's hooks from Claude Code and Codex");
        reset.Margin = new Thickness(0, 20, 0, 0);
        // Disconnects both agents even when the first call fails. If both fail, only the first
        // message is kept. It then switches to Agents, where the message and the updated rows
        // appear.
        reset.Click += (_, _) =>
        {
            var claudeError = _c.Disconnect(AgentKind.Claude);
            var codexError = _c.Disconnect(AgentKind.Codex);
            _agentError = claudeError ?? codexError;
            Go(MainPage.Agents);
        };
        page.Children.Add(reset);

        page.Children.Add(Spaced(Theme.Text("Everything stays on this PC. Perch talks to your agents over 127.0.0.1 and only goes online to check for updates.",
            12, Theme.Graphite), new Thickness(0, 16, 0, 0)));

        return page;
    }

    /// <summary>
    /// Link-style button whose click hands target to Launcher.Open. A negative left margin pulls it
    /// left by 8 pixels.
    /// </summary>
    private static Button Link(string text, string target)
    {
        var button = Theme.LinkButton(text, Theme.SkyShade);
        button.Margin = new Thickness(-8, 0, 16, 0);
        button.Click += (_, _) => Perch.App.Platform.Launcher.Open(target);
        return button;
    }
}
