/*
 * The pill at the top of the screen. Collapsed it shows the pet for the store's mood and the
 * summary line; open it lists the pending approvals, with Allow and Deny, and the sessions. It
 * opens while the mouse is over it, for the time Expand gives, while any approval is pending, and
 * for a few seconds on Nudge. Dragging moves it along the top edge of the primary work area and
 * saves Settings.PillPosition; with Settings.AutoHide on it slides up to a thin sliver after a few
 * quiet seconds, and hovering that sliver brings it back. A half-second timer notices when an
 * open spell runs out and when the pill has been quiet long enough to tuck away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Perch.Core;

namespace Perch.App.Ui;

/// <summary>The small always-on-top window that shows what the agents are doing and takes approvals.</summary>
internal sealed class PillWindow : Window
{
    /// <summary>How long the pill stays open after an agent finishes or fails.</summary>
    private static readonly TimeSpan NudgeTime = TimeSpan.FromSeconds(4);
    /// <summary>How long the pill waits, closed and untouched, before it tucks away.</summary>
    private static readonly TimeSpan QuietTime = TimeSpan.FromSeconds(5);
    /// <summary>The part of a tucked pill that stays on screen to be hovered.</summary>
    private const double Sliver = 4;

    private readonly AppController _c;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private DateTime _openUntil;
    private DateTime _quietSince = DateTime.Now;
    private bool _hovered;
    private bool _open;
    /// <summary>Where the mouse went down, relative to the pill, while a drag is on; null otherwise.</summary>
    private double? _dragFrom;
    private bool _dragged;
    private double _top = double.NaN;

    public PillWindow(AppController controller)
    {
        _c = controller;
        Title = "Perch";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Theme.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        FontFamily = Theme.Body;
        UseLayoutRounding = true;

        MouseEnter += (_, _) => { _hovered = true; Update(); };
        MouseLeave += (_, _) => { _hovered = false; Update(); };
        MouseLeftButtonDown += (_, e) =>
        {
            // Buttons take their own clicks, so only the pill's background starts a drag.
            _dragFrom = e.GetPosition(this).X;
            _dragged = false;
            CaptureMouse();
        };
        MouseMove += (_, e) =>
        {
            if (_dragFrom is not { } from)
                return;
            var area = SystemParameters.WorkArea;
            Left = Math.Clamp(Left + e.GetPosition(this).X - from, area.Left, Math.Max(area.Left, area.Right - ActualWidth));
            _dragged = true;
        };
        MouseLeftButtonUp += (_, _) =>
        {
            if (_dragFrom is null)
                return;
            _dragFrom = null;
            ReleaseMouseCapture();
            if (_dragged)
            {
                var room = SystemParameters.WorkArea.Width - ActualWidth;
                _c.Settings.PillPosition = room > 0 ? (Left - SystemParameters.WorkArea.Left) / room : 0.5;
                _c.SettingsChanged();
            }
        };
        // The pill changes size as it opens and closes, so its place along the edge is worked out again.
        SizeChanged += (_, _) => Place();
        _timer.Tick += (_, _) => Update();
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
        Rebuild();
    }

    /// <summary>Open when hovered, while approvals are pending, or within an Expand or Nudge spell.</summary>
    private bool IsOpen => _hovered || _c.Store.Approvals.Count > 0 || DateTime.Now < _openUntil;

    /// <summary>Reads the store and the settings again, the pill's position included.</summary>
    public void Refresh()
    {
        Rebuild();
        Place();
    }

    /// <summary>An approval arrived: the pill opens, and stays open while any is pending.</summary>
    public void ShowApproval() => Refresh();

    /// <summary>An agent finished or failed: a short look, then the pill closes again.</summary>
    public void Nudge() => Expand(NudgeTime);

    public void Expand(TimeSpan time)
    {
        var until = DateTime.Now + time;
        if (until > _openUntil)
            _openUntil = until;
        Refresh();
    }

    /// <summary>Rebuilds when the open state changed since the last look, then places the pill.</summary>
    private void Update()
    {
        if (IsOpen != _open)
            Rebuild();
        Place();
    }

    private void Rebuild()
    {
        _open = IsOpen;
        var store = _c.Store;
        var header = Theme.Row(8, Theme.Pet(store.Mood, 22),
            Theme.OneLine(Theme.Text(store.SummaryLine, 12.5, Theme.PanelText, FontWeights.SemiBold)));
        var column = Theme.Column(8, header);
        if (_open)
        {
            foreach (var request in store.Approvals)
                column.Children.Add(ApprovalRow(request));
            foreach (var session in store.SortedSessions.Take(5))
                column.Children.Add(SessionRow(session));
        }
        Content = new Border
        {
            Background = Theme.CardDeep,
            CornerRadius = new CornerRadius(0, 0, 14, 14),
            Padding = new Thickness(12, 7, 14, _open ? 12 : 7),
            MinWidth = 200,
            Width = _open ? 380 : double.NaN,
            Child = column,
        };
    }

    private UIElement ApprovalRow(ApprovalRequest r)
    {
        var allow = Theme.FlatButton("Allow", Theme.Sky, Theme.Deep, padding: new Thickness(12, 4, 12, 4), fontSize: 12.5);
        allow.Click += (_, _) => _c.Store.Resolve(r.Id, ApprovalDecision.Allow);
        var deny = Theme.FlatButton("Deny", Theme.ButtonDark, Theme.Paper, padding: new Thickness(12, 4, 12, 4), fontSize: 12.5);
        deny.Click += (_, _) => _c.Store.Resolve(r.Id, ApprovalDecision.Deny);
        return new Border
        {
            Background = Theme.ButtonDark,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Child = Theme.Column(6,
                Theme.OneLine(Theme.Text(r.Project, 13, Theme.Lemon, FontWeights.SemiBold)),
                Theme.Text($"{r.Agent.DisplayName()} wants to run {r.Tool}: {r.Detail.OneLine(120)}", 12, Theme.PanelText),
                Theme.Row(8, allow, deny)),
        };
    }

    private static UIElement SessionRow(AgentSession s)
    {
        var row = new DockPanel();
        var state = Theme.Text(s.State.Label(), 11.5, Theme.StateColor(s.State, onDark: true), FontWeights.SemiBold);
        state.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(state, Dock.Right);
        row.Children.Add(state);
        row.Children.Add(Theme.Column(1,
            Theme.OneLine(Theme.Text(s.Project, 12.5, Theme.Paper, FontWeights.SemiBold)),
            Theme.OneLine(Theme.Text(s.Detail, 11.5, Theme.PanelText))));
        return row;
    }

    /// <summary>Along the top edge at Settings.PillPosition; tucked up to a sliver when AutoHide is on and the pill has been quiet.</summary>
    private void Place()
    {
        if (_open || _dragFrom is not null)
            _quietSince = DateTime.Now;
        var area = SystemParameters.WorkArea;
        if (_dragFrom is null)
            Left = area.Left + Math.Max(0, area.Width - ActualWidth) * _c.Settings.PillPosition;
        var tucked = _c.Settings.AutoHide && DateTime.Now - _quietSince > QuietTime;
        var top = tucked ? area.Top - ActualHeight + Sliver : area.Top;
        if (top != _top)
        {
            // The first placement jumps; later ones slide.
            var slide = double.IsNaN(_top) ? TimeSpan.Zero : TimeSpan.FromMilliseconds(220);
            _top = top;
            BeginAnimation(TopProperty, new DoubleAnimation(top, slide) { EasingFunction = new QuadraticEase() });
        }
    }
}
