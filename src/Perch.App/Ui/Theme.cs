/*
 * Gathers the app's frozen brushes, font stacks and small factory methods so every window builds
 * text, buttons, cards, rows and mascot images the same way. Each colour literal is parsed once by
 * Hex into a frozen brush. StateColor and StateDot map a SessionState to one of those brushes.
 * Every button goes through FlatButton, which reuses one sealed ControlTemplate per corner radius.
 * Mascot images go through Asset, which decodes each pack resource once and keeps it by path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Perch.Core;

namespace Perch.App.Ui;

// One source of truth for the look. Keep it warm, system-font, never fancy.
internal static class Theme
{
    // Brand
    public static readonly SolidColorBrush Sky = Hex("#33C7FF");
    public static readonly SolidColorBrush SkyShade = Hex("#1A8FE3");
    public static readonly SolidColorBrush Deep = Hex("#1B1035");
    public static readonly SolidColorBrush Lemon = Hex("#FFD60A");
    public static readonly SolidColorBrush Lime = Hex("#2CF08A");
    public static readonly SolidColorBrush Hot = Hex("#FF3D5A");
    public static readonly SolidColorBrush Violet = Hex("#8C6BFF");
    public static readonly SolidColorBrush Magenta = Hex("#FF4FD8");

    public static readonly SolidColorBrush Ink = Hex("#0B0B0C");
    public static readonly SolidColorBrush Graphite = Hex("#5C5C63");
    public static readonly SolidColorBrush Smoke = Hex("#8E8E96");
    public static readonly SolidColorBrush Fog = Hex("#F2F2F3");
    public static readonly SolidColorBrush Paper = Hex("#FFFFFF");
    public static readonly SolidColorBrush Line = Hex("#E6E6EA");
    public static readonly SolidColorBrush Sidebar = Hex("#F7F7F8");
    public static readonly SolidColorBrush PanelText = Hex("#B9B9C2");
    public static readonly SolidColorBrush CardDeep = Hex("#16112B");
    public static readonly SolidColorBrush ButtonDark = Hex("#2A2540");
    public static readonly SolidColorBrush Black = Hex("#000000");
    /// <summary>
    /// Eight digits are read as alpha first, so the leading 00 makes this brush fully transparent.
    /// </summary>
    public static readonly SolidColorBrush Transparent = Hex("#00000000");

    // Legible on white. The brand green lime is for the dark pill and marks.
    public static readonly SolidColorBrush NeedsYouOnLight = Hex("#9A7A00");
    public static readonly SolidColorBrush DoneOnLight = Hex("#14904F");

    public static readonly FontFamily Display = new FontFamily("Segoe UI Variable Display, Segoe UI");
    public static readonly FontFamily Body = new FontFamily("Segoe UI Variable Text, Segoe UI");
    public static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas");
    public static readonly FontFamily Icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// An invalid string makes ConvertFromString throw; because the static fields above call Hex
    /// while the class initialises, one bad literal there would fail the whole class on first use.
    /// Freezing makes the shared brush immutable.
    /// </summary>
    public static SolidColorBrush Hex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Only NeedsYou and Done change with the background; Working and Failed are the same on both,
    /// and any other state falls to Smoke or Graphite. Example: StateColor(Done, onDark: false)
    /// gives DoneOnLight, while StateColor(Done, onDark: true) gives Lime.
    /// </summary>
    public static SolidColorBrush StateColor(SessionState s, bool onDark) => s switch
    {
        SessionState.NeedsYou => onDark ? Lemon : NeedsYouOnLight,
        SessionState.Working => Violet,
        SessionState.Done => onDark ? Lime : DoneOnLight,
        SessionState.Failed => Hot,
        _ => onDark ? Smoke : Graphite,
    };

    /// <summary>
    /// Unlike StateColor this always returns the brand brush, whatever the background.
    /// </summary>
    public static SolidColorBrush StateDot(SessionState s) => s switch
    {
        SessionState.NeedsYou => Lemon,
        SessionState.Working => Violet,
        SessionState.Done => Lime,
        SessionState.Failed => Hot,
        _ => Smoke,
    };

    /// <summary>
    /// Null arguments fall back to Ink, normal weight and Body; text wraps unless the block is
    /// passed through OneLine.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, Brush? color = null, FontWeight? weight = null, FontFamily? font = null) =>
        new() 
        { 
            Text = text, 
            FontSize = size, 
            Foreground = color ?? Ink, 
            FontWeight = weight ?? FontWeights.Normal, 
            FontFamily = font ?? Body, 
            TextWrapping = TextWrapping.Wrap 
        };

    public static TextBlock Heading(string text, double size = 26, Brush? color = null) =>
        Text(text, size, color ?? Ink, FontWeights.ExtraBold, Display);

    /// <summary>
    /// Upper-casing with the invariant culture keeps the result the same whatever the user's
    /// culture; the 8px bottom margin spaces the label from what follows.
    /// </summary>
    public static TextBlock Label(string text, Brush? color = null) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 11,
        Foreground = color ?? Graphite,
        FontWeight = FontWeights.SemiBold,
        FontFamily = Mono,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
    };

    /// <summary>
    /// Changes and returns the same instance, so it can wrap a factory call directly, as in
    /// OneLine(Text(...)).
    /// </summary>
    public static TextBlock OneLine(TextBlock t)
    {
        t.TextWrapping = TextWrapping.NoWrap;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    // The shared button shape: a rounded corner and zero elevation, with a hover, pressed and disabled cue the stock
    // chrome lacks. Templates are sealed and cached per corner radius.
    private static readonly Dictionary<double, ControlTemplate> Templates = [];

    /// <summary>
    /// Background, border, thickness and padding are template-bound, so buttons sharing one
    /// template keep their own colours. Only the corner radius is baked into the tree, which is why
    /// it is the cache key.
    /// </summary>
    private static ControlTemplate FlatTemplate(double radius)
    {
        if (Templates.TryGetValue(radius, out var cached))
            return cached;

        var template = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // A literal value, not a binding: the reason each radius needs its own template.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty,
            new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty,
            new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        border.AppendChild(content);
        template.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.86));
        template.Triggers.Add(hover);

        // A 1px sink when pressed, not a scale.
        var pressedOffset = new TranslateTransform(1, 1);
        // The transform is frozen because a sealed template shares its setter values with every
        // button that uses it.
        pressedOffset.Freeze();
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.RenderTransformProperty, pressedOffset));
        template.Triggers.Add(pressed);

        // Both opacity triggers set the same property; if they ever applied together, the later
        // one in the collection, 0.45, would win.
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabled);

        // Sealing makes the template immutable before it is cached and handed to many buttons.
        template.Seal();
        Templates[radius] = template;
        return template;
    }

    /// <summary>
    /// The border is 1.5px only when a border brush is given; otherwise the brush is Transparent
    /// and the thickness 0. Left alignment makes the button size to its content rather than stretch
    /// across its parent.
    /// </summary>
    public static Button FlatButton(object content, Brush background, Brush foreground, Brush? border = null,
        double radius = 6, Thickness? padding = null, double fontSize = 13, FontWeight? weight = null) => new()
        {
            Content = content,
            Template = FlatTemplate(radius),
            Background = background,
            Foreground = foreground,
            BorderBrush = border ?? Transparent,
            BorderThickness = new Thickness(border == null ? 0 : 1.5),
            Padding = padding ?? new Thickness(14, 7, 14, 7),
            FontSize = fontSize,
            FontFamily = Body,
            FontWeight = weight ?? FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };

    // The one bit of ornamentation the app keeps: a hard two-pixel ink border, an offset shadow and a
    // sky fill. Everything else is a flat button.
    public static Button BrandButton(string text)
    {
        // Radius 0 fetches or builds a separate cached template; the 1.5px border FlatButton sets
        // is overwritten to 2 on the next line.
        var b = FlatButton(text, Sky, Deep, Deep, radius: 0, padding: new Thickness(18, 8, 18, 8),
            fontSize: 14, weight: FontWeights.Bold);
        b.BorderThickness = new Thickness(2);
        // BlurRadius 0 gives a hard-edged copy instead of a soft glow; Direction 315 with depth 3
        // places it 3px toward the lower right.
        b.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Deep.Color, BlurRadius = 0, ShadowDepth = 3, Direction = 315, Opacity = 1,
        };
        return b;
    }

    /// <summary>
    /// The border brush is built by Hex on every call rather than taken from a static field.
    /// </summary>
    public static Button QuietButton(string text) =>
        FlatButton(text, Fog, Ink, border: Hex("#D7D9DE"), radius: 4, padding: new Thickness(12, 6, 12, 6), fontSize: 13);

    /// <summary>
    /// Passing no border brush gives zero thickness, so only the text and the hover cue show.
    /// </summary>
    public static Button LinkButton(string text, Brush? color = null) =>
        FlatButton(text, Transparent, color ?? Graphite, border: null, radius: 4,
            padding: new Thickness(8, 6, 8, 6), fontSize: 13, weight: FontWeights.Normal);

    // Each mood has its own drawing; anything else falls back to idle.
    public static string SpriteName(PetMood mood) => mood switch
    {
        PetMood.Working => "working",
        PetMood.NeedsYou => "needsYou",
        PetMood.Done => "done",
        PetMood.Failed => "failed",
        PetMood.Listening => "listening",
        PetMood.Thinking => "thinking",
        PetMood.Speaking => "speaking",
        _ => "idle",
    };

    /// <summary>
    /// Holds every decoded bitmap, keyed by path under Assets, not only the mascot sprites.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> Sprites = [];

    /// <summary>
    /// Example: PetMood.Working becomes the path "Pet/pet-working.png".
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapImage Sprite(PetMood mood) => Asset("Pet/pet-" + SpriteName(mood) + ".png");

    // Bitmaps are decoded when first asked for, frozen and cached by path.
    public static System.Windows.Media.Imaging.BitmapImage Asset(string relative)
    {
        // The key is the relative path exactly as passed, so two spellings of one file would
        // decode twice.
        if (Sprites.TryGetValue(relative, out var cached))
            return cached;

        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // A missing resource throws while loading, before the cache is written, so the same path
        // is tried again on the next call.
        bitmap.UriSource = new Uri("pack://application:,,,/Assets/" + relative, UriKind.Absolute);
        // OnLoad decodes the whole image during EndInit, so the bitmap is complete before it is
        // frozen and cached.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        Sprites[relative] = bitmap;
        return bitmap;
    }

    public static System.Windows.Controls.Image Pet(PetMood mood, double size)
    {
        var image = new System.Windows.Controls.Image
        {
            Source = Sprite(mood),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
        };
        // Nearest-neighbour scaling keeps hard pixel edges instead of smoothing them when the
        // sprite is resized.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }

    // A flat square, never rounded: the mockup's tile language.
    public static System.Windows.Controls.Border Square(Brush color, double size) => new()
    {
        Background = color,
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static System.Windows.Controls.Border Divider() => new()
    {
        Height = 1, Background = Line,
    };

    public static System.Windows.Controls.Border Card(UIElement child) => new()
    {
        Background = Paper,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Child = child,
    };

    /// <summary>
    /// Every child after the first gets gap as its left margin, keeping its other margins but
    /// replacing any left margin it had; children that are not FrameworkElements get no gap.
    /// Example: Row(8, a, b, c) leaves a untouched and gives b and c a left margin of 8.
    /// </summary>
    public static StackPanel Row(double gap, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < children.Length; i++)
        {
            if (children[i] is FrameworkElement el && i > 0)
                el.Margin = new Thickness(gap, el.Margin.Top, el.Margin.Right, el.Margin.Bottom);
            panel.Children.Add(children[i]);
        }
        return panel;
    }

    /// <summary>
    /// Same as Row, with the gap going into the top margin of every child after the first.
    /// </summary>
    public static StackPanel Column(double gap, params UIElement[] children)
    {
        var panel = new StackPanel();
        for (var i = 0; i < children.Length; i++)
        {
            if (children[i] is FrameworkElement el && i > 0)
                el.Margin = new Thickness(el.Margin.Left, gap, el.Margin.Right, el.Margin.Bottom);
            panel.Children.Add(children[i]);
        }
        return panel;
    }
}
