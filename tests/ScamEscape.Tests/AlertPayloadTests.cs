/*
 * Checks the sentence AlertPayload.Describe builds for each alert type, both when the detail names
 * a tool and when the detail is empty or blank.
 */
using ScamEscape.Core.Alerts;

namespace ScamEscape.Tests;

public class AlertPayloadTests
{
    [Fact]
    public void Describe_gives_each_alert_its_sentence_with_and_without_a_tool()
    {
        Assert.Equal("Someone is remotely controlling the computer using AnyDesk.", AlertPayload.Describe(AlertType.RemoteSession, "AnyDesk"));
        // A detail of a single space counts as no tool, so the sentence ends without the "using"
        // part, just as an empty detail does.
        Assert.Equal("Someone is remotely controlling the computer.", AlertPayload.Describe(AlertType.RemoteSession, " "));
        Assert.Equal("A remote-control program was just installed or started using RustDesk.", AlertPayload.Describe(AlertType.ToolInstalled, "RustDesk"));
        Assert.Equal("A remote-control program was just installed or started.", AlertPayload.Describe(AlertType.ToolInstalled, ""));
        // Escape and the later types ignore the detail, so a tool name passed here does not
        // appear, and HelpRequested gets only the generic sentence.
        Assert.Equal("The emergency escape key (Ctrl+Alt+E) was pressed.", AlertPayload.Describe(AlertType.EscapePressed, "AnyDesk"));
        Assert.Equal("A bank or payment page may have been tampered with while it was on screen.", AlertPayload.Describe(AlertType.BankPageTampering, ""));
        Assert.Equal("This is a test alert from ScamEscape.", AlertPayload.Describe(AlertType.Test, ""));
        Assert.Equal("ScamEscape alert.", AlertPayload.Describe(AlertType.HelpRequested, ""));
    }
}
