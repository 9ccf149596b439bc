/*
 * Builds a fixed-width, topmost window that lists four steps, each as a row with a mark and a
 * label, under a coloured stripe. The constructor fills the two parallel arrays. `Set` then
 * changes one row at a time by index, updating its mark, its text and their colours. Rows start
 * greyed out and take colour only as `Set` reports on them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScamEscape.Tray.Windows;

/// <summary>Shows the four emergency steps ticking off one by one.</summary>
public sealed class EscapeProgress : Window
{
    /// <summary>
    /// `_marks` and `_lines` are parallel arrays: index i of each belongs to the same row, so `Set`
    /// needs a step from 0 to 3.
    /// </summary>
    private readonly TextBlock[] _marks = new TextBlock[4];
    private readonly TextBlock[] _lines = new TextBlock[4];

    public EscapeProgress()
    {
        Title = "ScamEscape";
        Width = 760;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Background = (Brush)FindResource("Paper");
        Native.CaptureShield.Protect(this, visibleToRemoteHelper: false);

        var panel = new StackPanel { Margin = new Thickness(36, 28, 36, 32) };
        panel.Children.Add(new TextBlock
        {
            Text = "Getting you out safely…",
            Style = (Style)FindResource("Heading"),
            Foreground = (Brush)FindResource("Safe"),
        });

        string[] lines =
        {
            "Cut off anyone connected to this computer",
            "Close your web browsers",
            "Let your family know",
            "Turn the internet off",
        };
        // One row per line; lines must not outgrow the array fields, or indexing throws.
        for (var i = 0; i < lines.Length; i++)
        {
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            _marks[i] = new TextBlock { Text = "○", FontSize = 24, Width = 40, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("Muted") };
            _lines[i] = new TextBlock { Text = lines[i], FontSize = 21, Foreground = (Brush)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center };
            // Docking the mark to the left lets the label, as the last child, fill the rest of the
            // row, because `DockPanel` fills its last child by default.
            DockPanel.SetDock(_marks[i], Dock.Left);
            row.Children.Add(_marks[i]);
            row.Children.Add(_lines[i]);
            panel.Children.Add(row);
        }

        var root = new DockPanel();
        // `Also` docks the stripe to the top inside the expression and returns the same `Border`,
        // so the panel added after it fills the space below.
        root.Children.Add(new System.Windows.Controls.Border { Height = 14, Background = (Brush)FindResource("Safe") }
            .Also(b => DockPanel.SetDock(b, Dock.Top)));
        root.Children.Add(panel);
        Content = root;
    }

    /// <summary>mark: "…" busy, "✓" done, "✗" failed, "!" partial.</summary>
    public void Set(int step, string mark, string text)
    {
        _marks[step].Text = mark;
        _lines[step].Text = text;
        // This picks the mark's colour, for example "✗" gives Danger and any unlisted mark gives
        // Muted.
        var tone = mark switch
        {
            "✓" => "Safe",
            "✗" or "!" => "Danger",
            "…" => "Ink",
            _ => "Muted",
        };
        _marks[step].Foreground = (Brush)FindResource(tone);
        // The label turns Ink for any of the four known marks and Muted for anything else, so an
        // unknown mark greys the row out again.
        _lines[step].Foreground = (Brush)FindResource(mark == "…" || mark == "✓" || mark == "!" || mark == "✗" ? "Ink" : "Muted");
        // Only the busy step is SemiBold; any later mark puts the row back to Normal weight.
        _lines[step].FontWeight = mark == "…" ? FontWeights.SemiBold : FontWeights.Normal;
    }
}

internal static class FluentExtensions
{
    /// <summary>
    /// `Also` runs the action on the value, then returns that same value so calls can be chained.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
}
