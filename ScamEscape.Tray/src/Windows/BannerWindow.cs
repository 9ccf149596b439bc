/*
 * Shows a topmost, capture-protected strip across the primary screen, restyled by each
 * RemoteAssessment passed to Update. Its three buttons only raise events, so the owner decides
 * what disconnecting, help and family mean. _shown keeps the last assessment, so "This is my
 * family" hands back exactly what the strip was showing when it was clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScamEscape.Core.Detection;

namespace ScamEscape.Tray.Windows;

/// <summary>
/// A strip across the top of the screen while a remote-control program runs: calm for a trusted
/// helper, a caution while a program merely runs, and danger, with a way out, while someone is
/// connected. Hidden while nothing is seen.
/// </summary>
public sealed class BannerWindow : Window
{
    private readonly Border _strip = new() { Padding = new Thickness(20, 10, 20, 10) };
    private readonly TextBlock _text = new()
    {
        FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
    };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Starts as Clear, so a FamilyRequested raised before the first Update carries Clear.
    /// </summary>
    private RemoteAssessment _shown = RemoteAssessment.Clear;

    public event Action? DisconnectRequested;
    public event Action? HelpRequested;
    public event Action<RemoteAssessment>? FamilyRequested;

    public BannerWindow()
    {
        Title = "ScamEscape";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Showing the strip doesn't take focus from the window the user is typing in.
        ShowActivated = false;
        Topmost = true;
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        // Width is fixed to the primary screen; height follows content, so wrapped text makes the
        // strip taller.
        SizeToContent = SizeToContent.Height;
        // Called before a handle exists; Protect reapplies the capture setting on
        // SourceInitialized.
        Native.CaptureShield.Protect(this);

        _buttons.Children.Add(Button("Disconnect", "DangerButton", () => DisconnectRequested?.Invoke()));
        _buttons.Children.Add(Button("What should I do?", null, () => HelpRequested?.Invoke()));
        _buttons.Children.Add(Button("This is my family", null, () => FamilyRequested?.Invoke(_shown)));
        var row = new DockPanel();
        // A DockPanel's last child fills what is left, so the right-docked buttons go in first and
        // the text last takes the remaining width.
        DockPanel.SetDock(_buttons, Dock.Right);
        row.Children.Add(_buttons);
        row.Children.Add(_text);
        _strip.Child = row;
        Content = _strip;
    }

    private Button Button(string label, string? style, Action click)
    {
        var button = new Button { Content = label, Margin = new Thickness(10, 0, 0, 0) };
        if (style is not null) button.Style = (Style)FindResource(style);
        button.Click += (_, _) => click();
        return button;
    }

    public void Update(RemoteAssessment assessment)
    {
        _shown = assessment;
        if (assessment.Level == RemoteLevel.None)
        {
            // Hidden, not closed, so the same window can be shown again by a later Update.
            Hide();
            return;
        }

        // Only Active with an untrusted tool is danger. Active with all tools trusted gives Calm.
        // Any other level that isn't None gives Caution.
        bool danger = assessment.Level == RemoteLevel.Active && !assessment.AllTrusted;
        (string colour, string text) = assessment.Level switch
        {
            RemoteLevel.Active when danger => ("Danger", "Someone is connected to this computer: " + assessment.ToolList),
            RemoteLevel.Active => ("Calm", "Trusted helper connected: " + assessment.ToolList),
            _ => ("Caution", "Remote-control program running: " + assessment.ToolList),
        };
        _strip.Background = (Brush)FindResource(colour);
        _text.Text = text;
        // The buttons appear only in danger; calm and caution strips carry text alone.
        _buttons.Visibility = danger ? Visibility.Visible : Visibility.Collapsed;
        Show();
    }
}
