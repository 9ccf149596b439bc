/*
 * Builds a popup from a heading, a body, a tone and a list of buttons, where each click stores the
 * button's id in `Choice` and closes the window. `Ask` shows it modally and returns `Choice`.
 * `Tell` is `Ask` with no buttons, so it shows a single OK. `Open` shows it without blocking and
 * passes `Choice` to a callback when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScamEscape.Tray.Windows;

public enum Tone { Calm, Danger, Caution, Safe }

/// <summary>A single-message popup with one or more buttons.</summary>
public partial class MessageWindow : Window
{
    /// <summary>
    /// `Choice` stays null if the window is closed other than by one of its buttons.
    /// </summary>
    public string? Choice { get; private set; }

    public MessageWindow(string heading, string body, Tone tone, params (string Id, string Label, bool Primary)[] buttons)
    {
        InitializeComponent();
        Native.CaptureShield.Protect(this, visibleToRemoteHelper: false);
        Heading.Text = heading;
        Body.Text = body;
        var color = tone switch { Tone.Danger => "Danger", Tone.Caution => "Caution", Tone.Safe => "Safe", _ => "Calm" };
        Stripe.Background = (Brush)FindResource(color);
        // Calm tone uses the "Calm" stripe but an Ink heading.
        Heading.Foreground = tone == Tone.Calm ? (Brush)FindResource("Ink") : (Brush)FindResource(color);

        // With no buttons given, one primary "ok" button is added; `Tell` relies on this.
        if (buttons.Length == 0) buttons = [("ok", "OK", true)];
        foreach (var (id, label, primary) in buttons)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 12, 12) };
            if (primary)
                button.Style = (Style)FindResource(tone == Tone.Danger ? "DangerButton" : "PrimaryButton");
            // `Choice` is set before `Close`, so `Closed` handlers such as `Open`'s callback
            // already see it.
            button.Click += (_, _) => { Choice = id; Close(); };
            Buttons.Children.Add(button);
        }
    }

    public static string? Ask(string heading, string body, Tone tone, params (string Id, string Label, bool Primary)[] buttons)
    {
        var w = new MessageWindow(heading, body, tone, buttons);
        w.ShowDialog();
        return w.Choice;
    }

    public static void Tell(string heading, string body, Tone tone = Tone.Calm)
        => Ask(heading, body, tone);

    /// <summary>Non-blocking message used for escape progress/completion.</summary>
    public static MessageWindow Open(string heading, string body, Tone tone, Action<string?> onChoice, params (string Id, string Label, bool Primary)[] buttons)
    {
        var w = new MessageWindow(heading, body, tone, buttons);
        // This handler is hooked up before `Show` and runs on every close, passing null when no
        // button was clicked.
        w.Closed += (_, _) => onChoice(w.Choice);
        w.Show();
        w.Activate();
        return w;
    }
}
