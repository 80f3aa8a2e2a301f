/*
 * Owns the notification-area icon and its right-click menu, routing each item to the
 * AppController. Refresh pulls the mood, summary line and the two setting flags from the
 * controller; it runs once on construction and again every time the menu opens, and swaps the icon
 * only when mood or badge change. Icons are drawn from the same mood sprites as the mascot, scaled
 * to 32x32 and kept until Dispose. ShowBalloon remembers a URL so clicking the balloon can open
 * it.
 */
using System.Windows;
using Perch.App.Platform;
using Perch.Core;

namespace Perch.App.Ui;

// The pill can be hidden, so the tray carries opening the app, approvals, startup, the demo, updates and quit on its own.
internal sealed class TrayIcon : IDisposable
{
    private readonly AppController _c;
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly System.Windows.Forms.ToolStripMenuItem _header;
    private readonly System.Windows.Forms.ToolStripMenuItem _approve;
    private readonly System.Windows.Forms.ToolStripMenuItem _startup;
    /// <summary>
    /// One slot: each ShowBalloon replaces it, and null makes a balloon click do nothing.
    /// </summary>
    private string? _balloonUrl;

    // One icon per mood (plus a needs-you badge), drawn to 32x32 once and cached.
    private readonly Dictionary<string, System.Drawing.Icon> _icons = [];
    /// <summary>
    /// Starts empty so the first Refresh always assigns an icon.
    /// </summary>
    private string _iconKey = "";

    public TrayIcon(AppController controller)
    {
        _c = controller;

        // Disabled so it reads as a status line; Refresh writes the summary into it.
        _header = new System.Windows.Forms.ToolStripMenuItem("Perch") { Enabled = false };

        var openPerch = new System.Windows.Forms.ToolStripMenuItem("Open Perch", null, (_, _) => _c.ShowMainWindow(MainPage.Home));
        openPerch.Font = new System.Drawing.Font(openPerch.Font, System.Drawing.FontStyle.Bold);
        var settings = new System.Windows.Forms.ToolStripMenuItem("Settings", null, (_, _) => _c.ShowMainWindow(MainPage.Pill));
        // The setting is flipped in place before SettingsChanged is called; the check mark itself
        // is redrawn by Refresh when the menu next opens.
        _approve = new System.Windows.Forms.ToolStripMenuItem("Answer approvals from the pill", null,
            (_, _) => { _c.Settings.ApproveFromPerch = !_c.Settings.ApproveFromPerch; _c.SettingsChanged(); });
        _startup = new System.Windows.Forms.ToolStripMenuItem("Start with Windows", null, (_, _) => { Startup.Set(!Startup.IsEnabled); _c.RefreshAll(); });
        var demo = new System.Windows.Forms.ToolStripMenuItem("Play demo", null, (_, _) => _c.RunDemo());
        // The returned task is discarded, so the update check runs on while the About page is
        // already showing.
        var updates = new System.Windows.Forms.ToolStripMenuItem("Check for updates", null, (_, _) => { _c.ShowMainWindow(MainPage.About); _ = _c.CheckForUpdates(manual: true); });
        var quit = new System.Windows.Forms.ToolStripMenuItem("Quit Perch", null, (_, _) => _c.Quit());

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.ShowImageMargin = false;
        // The check margin is what shows the Checked state of the approvals and startup items.
        menu.ShowCheckMargin = true;
        menu.Items.AddRange(
        [
            _header, new System.Windows.Forms.ToolStripSeparator(),
            openPerch, settings, new System.Windows.Forms.ToolStripSeparator(),
            _approve, _startup, new System.Windows.Forms.ToolStripSeparator(),
            demo, updates, new System.Windows.Forms.ToolStripSeparator(),
            quit,
        ]);
        // Refreshing on Opening keeps the check marks and header current even if nothing called
        // Refresh since the last change.
        menu.Opening += (_, _) => Refresh();

        _icon = new System.Windows.Forms.NotifyIcon
        {
            Text = "Perch",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            // Only the left button opens the window; the right button is left to the
            // ContextMenuStrip.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                _c.ShowMainWindow();
        };
        _icon.BalloonTipClicked += (_, _) =>
        {
            if (_balloonUrl != null)
                Launcher.Open(_balloonUrl);
        };

        Refresh();
    }

    public void Refresh()
    {
        var store = _c.Store;
        var mood = store.Mood;
        var needsYou = mood == PetMood.NeedsYou;

        // Example key: "working:False"; it matches the key IconFor caches under.
        var iconKey = $"{Theme.SpriteName(mood)}:{needsYou}";
        if (iconKey != _iconKey)
        {
            _icon.Icon = IconFor(mood, needsYou);
            _iconKey = iconKey;
        }

        // NotifyIcon.Text is limited to 63 characters; the summary line is kept inside that rather than throwing.
        var summary = store.SummaryLine;
        var tip = "Perch · " + summary;
        // Example: a 70-character summary makes a 78-character tip, of which only the first 63 are
        // kept; the disabled header has no such limit and gets the full text.
        _icon.Text = tip.Length > 63 ? tip[..63] : tip;
        _header.Text = "Perch · " + summary;
        _approve.Checked = _c.Settings.ApproveFromPerch;
        _startup.Checked = Startup.IsEnabled;
    }

    public void ShowBalloon(string title, string text, string? url)
    {
        _balloonUrl = url;
        // 8000 is the requested display time in milliseconds.
        _icon.ShowBalloonTip(8000, title, text, System.Windows.Forms.ToolTipIcon.None);
    }

    /// <summary>
    /// Refresh passes badge as true only for NeedsYou, so in practice that mood is the one drawn
    /// with a badge.
    /// </summary>
    private System.Drawing.Icon IconFor(PetMood mood, bool badge)
    {
        var key = $"{Theme.SpriteName(mood)}:{badge}";
        if (_icons.TryGetValue(key, out var cached))
            return cached;

        try
        {
            using var stream = System.Windows.Application
                .GetResourceStream(new Uri("pack://application:,,,/Assets/Pet/pet-" + Theme.SpriteName(mood) + ".png", UriKind.Absolute))?.Stream;
            // A missing resource falls back without caching, so the sprite is tried again on a
            // later mood change.
            if (stream == null)
                return Fallback();

            using var original = new System.Drawing.Bitmap(stream);
            // The premultiplied-alpha canvas is cleared to transparent so the sprite's clear areas
            // stay clear.
            using var small = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var canvas = System.Drawing.Graphics.FromImage(small))
            {
                canvas.Clear(System.Drawing.Color.Transparent);
                canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                canvas.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                canvas.DrawImage(original, new System.Drawing.Rectangle(0, 0, 32, 32));
                if (badge)
                {
                    using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 214, 10));
                    using var edge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(27, 16, 53), 2f);
                    // An 11px square from x=20 to 31 and y=1 to 12, inside the top-right corner of
                    // the 32px canvas.
                    canvas.FillRectangle(fill, 20, 1, 11, 11);
                    canvas.DrawRectangle(edge, 20, 1, 11, 11);
                }
            }

            // GetHicon creates an unmanaged handle that an Icon made by FromHandle does not own,
            // so the icon is cloned into an owned copy and the handle is then destroyed.
            var handle = small.GetHicon();
            using var native = System.Drawing.Icon.FromHandle(handle);
            var icon = (System.Drawing.Icon)native.Clone();
            Native.DestroyIcon(handle);
            _icons[key] = icon;
            return icon;
        }
        catch (Exception e)
        {
            // The fallback is not cached, so the sprite is attempted again the next time the mood
            // changes.
            Log.Error("tray icon: " + e.Message);
            return Fallback();
        }
    }

    /// <summary>
    /// The icon returned here never enters _icons, so Dispose does not release it.
    /// </summary>
    private static System.Drawing.Icon Fallback()
    {
        // The executable's own icon, else the stock one.
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path))
            {
                var extracted = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (extracted != null)
                    return extracted;
            }
        }
        catch
        {
            // Fall through to the stock one.
        }
        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area before it is disposed.
        _icon.Visible = false;
        _icon.Dispose();
        foreach (var icon in _icons.Values)
            icon.Dispose();
        _icons.Clear();
    }
}
