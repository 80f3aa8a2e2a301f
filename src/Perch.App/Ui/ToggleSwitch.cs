/*
 * A clickable, keyboard-focusable pill switch made of two Borders: the control is the track and
 * its only child is the thumb. Apply repaints both from the single bool. Setting IsOn from code
 * changes the look without raising Toggled. A click or Space/Enter goes through Flip, which also
 * reports the new value.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Perch.App.Ui;

// A pill-shaped switch: lime track when on, grey when off, with a round white thumb that sits right when on.
internal sealed class ToggleSwitch : Border
{
    private readonly Border _thumb;
    private bool _on;

    public event Action<bool>? Toggled;

    /// <summary>
    /// The setter never raises Toggled, so code can sync the switch with a setting without a
    /// feedback loop.
    /// </summary>
    public bool IsOn
    {
        get => _on;
        set
        {
            _on = value;
            Apply();
        }
    }

    public ToggleSwitch(bool on)
    {
        // With a 16px thumb and 3px side margins, the thumb's left edge moves between x=3 and
        // x=19; height 22 with radius 11 gives round ends.
        Width = 38;
        Height = 22;
        CornerRadius = new System.Windows.CornerRadius(11);
        Cursor = System.Windows.Input.Cursors.Hand;
        // Focus is needed for KeyDown to reach the switch at all.
        Focusable = true;
        VerticalAlignment = System.Windows.VerticalAlignment.Center;

        _thumb = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new System.Windows.CornerRadius(8),
            Background = Theme.Paper,
            Margin = new System.Windows.Thickness(3, 0, 3, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        Child = _thumb;
        _on = on;
        Apply();

        MouseLeftButtonUp += (_, e) =>
        {
            Flip();
            // Marking the click handled stops it bubbling to a parent that might act on it too.
            e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Space or System.Windows.Input.Key.Enter)
            {
                Flip();
                e.Handled = true;
            }
        };
    }

    private void Flip()
    {
        _on = !_on;
        Apply();
        Toggled?.Invoke(_on);
    }

    /// <summary>
    /// The off-track brush is parsed anew on each call, while the on state reuses the shared Lime
    /// brush.
    /// </summary>
    private void Apply()
    {
        Background = _on ? Theme.Lime : Theme.Hex("#C9C9CF");
        _thumb.HorizontalAlignment = _on ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
    }
}
