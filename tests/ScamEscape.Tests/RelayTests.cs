/*
 * Tests the service's alert path against FakeRelay. It covers adding, verifying, listing and
 * removing contacts, and sending alerts only after activation. It also covers queuing an escape
 * alert while the relay fails, retrying it, and signing up again after the relay forgets the
 * device. SetUp gives each test a harness with a PIN, RelayUrl pointed at the relay and one
 * verified contact, and each test disposes both objects itself.
 */
using System.Net;
using ScamEscape.Core.Alerts;
using ScamEscape.Core.Ipc;

namespace ScamEscape.Tests;

[Collection(nameof(ServiceHarness))]
public class RelayTests
{
    private const string Pin = ServiceHarness.Pin;

    /// <summary>A service pointed at the test's relay, with a PIN and one verified contact.</summary>
    private static async Task<(ServiceHarness, FakeRelay)> SetUp(bool activate = true)
    {
        var service = new ServiceHarness();
        var relay = new FakeRelay();
        await service.WithPin();
        service.Store.UpdateSettings(s => s with { RelayUrl = relay.Url });
        // addContact returns the new contact id in Message, which verifyContact needs together
        // with the relay's fixed code.
        var added = await service.Send(new() { Cmd = "addContact", Pin = Pin, Name = "Ann", Kind = "email", Address = "ann@example.com" });
        Assert.True((await service.Send(new() { Cmd = "verifyContact", Pin = Pin, ContactId = added.Message, Code = "123456" })).Ok);
        if (activate) Assert.True((await service.Send(new() { Cmd = "activate", Pin = Pin })).Ok);
        return (service, relay);
    }

    [Fact]
    public async Task Contacts_are_added_verified_and_listed_masked()
    {
        var (service, relay) = await SetUp(activate: false);
        using (service) using (relay)
        {
            // A name of only spaces is refused.
            Assert.Equal("Please fill in a name and an email address or mobile number.",
                (await service.Send(new() { Cmd = "addContact", Pin = Pin, Name = " ", Kind = "sms", Address = "+15550100" })).Error);
            var sms = await service.Send(new() { Cmd = "addContact", Pin = Pin, Name = "Bob", Kind = "sms", Address = "+15550100" });
            Assert.True(sms.Ok);
            Assert.Equal("That code isn't right.",
                (await service.Send(new() { Cmd = "verifyContact", Pin = Pin, ContactId = sms.Message, Code = "000000" })).Error);

            var status = await service.Status();
            Assert.True(status.AlertsReady);
            // Status masks addresses: an email keeps its first letter and its domain, and a number
            // keeps its last four digits; the unverified contact is still listed, and AlertsReady
            // is true with one verified contact.
            Assert.Equal([("Ann", "a••@example.com", true), ("Bob", "•••••0100", false)],
                status.Contacts.Select(c => (c.Name, c.Address, c.Verified)));
            // Two contacts but one sign-up: the device registers once and reuses its token.
            Assert.Equal(1, relay.SignUps);

            Assert.True((await service.Send(new() { Cmd = "removeContact", Pin = Pin, ContactId = sms.Message })).Ok);
            Assert.Equal(["Ann"], (await service.Status()).Contacts.Select(c => c.Name));
        }
    }

    [Fact]
    public async Task An_alert_names_only_catalogued_tools_and_waits_for_activation()
    {
        var (service, relay) = await SetUp(activate: false);
        using (service) using (relay)
        {
            // Before activation, sendAlert fails and nothing reaches the relay.
            Assert.False((await service.Send(new() { Cmd = "sendAlert", AlertType = AlertType.RemoteSession, Detail = "AnyDesk" })).Ok);
            Assert.Empty(relay.Alerts);

            Assert.True((await service.Send(new() { Cmd = "activate", Pin = Pin })).Ok);
            Assert.True((await service.Send(new() { Cmd = "sendAlert", AlertType = AlertType.RemoteSession, Detail = "AnyDesk, Evil Tool" })).Ok);
            Assert.True((await service.Send(new() { Cmd = "sendAlert", AlertType = AlertType.ToolInstalled, Detail = "Evil Tool" })).Ok);
            // The detail sent carries only catalogued tool names: from a known and an unknown name
            // only the known one remains, and an unknown name alone is sent as no detail.
            Assert.Equal([("AnyDesk", (int)AlertType.RemoteSession), (null, (int)AlertType.ToolInstalled)],
                relay.Alerts.Select(a => ((string?)a["detail"], (int)a["type"]!)));
            // The type and detail the relay stored rebuild the full sentence through Describe.
            Assert.Equal("Someone is remotely controlling the computer using AnyDesk.",
                AlertPayload.Describe((AlertType)(int)relay.Alerts[0]["type"]!, (string)relay.Alerts[0]["detail"]!));
        }
    }

    [Fact]
    public async Task Escape_alerts_are_sent_or_queued_until_the_relay_answers()
    {
        var (service, relay) = await SetUp();
        using (service) using (relay)
        {
            // While the relay answers 503, delivery with a one-second limit reports Failed and the
            // alert stays queued.
            relay.AlertStatus = HttpStatusCode.ServiceUnavailable;
            var failed = await service.Relay.DeliverEverythingAsync(AlertType.EscapePressed, TimeSpan.FromSeconds(1));
            Assert.Equal(new AlertReport(AlertReport.Failed, 1, 1), failed);

            relay.AlertStatus = HttpStatusCode.OK;
            // RetryPendingAsync sends the queued alert once the relay answers OK, and the queue
            // empties.
            await service.Relay.RetryPendingAsync();
            Assert.Equal(0, service.Relay.PendingCount);
            Assert.Equal((int)AlertType.EscapePressed, (int)relay.Alerts.Single()["type"]!);

            // Sent just now, so the escape's own alert counts as delivered without a second copy.
            var sent = await service.Send(new() { Cmd = "escapeAlerts" });
            Assert.Equal(new AlertReport(AlertReport.Sent, 1, 0), sent.Alerts);
            Assert.Single(relay.Alerts);
        }
    }

    [Fact]
    public async Task A_relay_that_forgot_this_computer_makes_it_sign_up_again()
    {
        var (service, relay) = await SetUp();
        using (service) using (relay)
        {
            // After the relay forgets the device, its token is rejected: the alert fails, the
            // contact list is emptied and alerts are no longer ready.
            relay.ForgetDevices();
            Assert.False((await service.Send(new() { Cmd = "sendAlert", AlertType = AlertType.Test })).Ok);
            var status = await service.Status();
            Assert.Empty(status.Contacts);
            Assert.False(status.AlertsReady);

            // The next addContact signs the computer up again, which brings SignUps to two.
            Assert.True((await service.Send(new() { Cmd = "addContact", Pin = Pin, Name = "Ann", Kind = "email", Address = "ann@example.com" })).Ok);
            Assert.Equal(2, relay.SignUps);
        }
    }
}
