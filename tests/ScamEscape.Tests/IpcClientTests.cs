/*
 * Tests IpcClient over the service's pipe. With no server running, the client must report the
 * service as unreachable within five seconds. With a PipeServer wrapping the harness's handler,
 * each request must make the round trip, including the error for an unknown command.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using ScamEscape.Core.Ipc;
using ScamEscape.Service;

namespace ScamEscape.Tests;

/// <summary>Both use the service's one pipe name, so they run alone.</summary>
[Collection(nameof(ServiceHarness))]
public class IpcClientTests
{
    [Fact]
    public async Task SendAsync_without_a_service_is_unreachable_within_the_connect_timeout()
    {
        // The five-second bound checks that the connect attempt gives up on its timeout when no
        // pipe appears.
        var clock = Stopwatch.StartNew();
        var response = await IpcClient.SendAsync(new IpcRequest { Cmd = IpcCommands.Status });
        Assert.True(response.Unreachable);
        Assert.False(response.Ok);
        Assert.Equal("ScamEscape service is not running", response.Error);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), clock.Elapsed.ToString());
    }

    [Fact]
    public async Task A_request_goes_through_the_pipe_server_and_back()
    {
        using var service = new ServiceHarness();
        var server = new PipeServer(service.Handler, NullLogger<PipeServer>.Instance);
        // The server is stopped in finally, so a failed assertion does not leave the pipe name
        // taken for later tests in the collection.
        await server.StartAsync(CancellationToken.None);
        try
        {
            // A new harness has no PIN, so setPin with only NewPin is enough.
            var set = await IpcClient.SendAsync(new IpcRequest { Cmd = IpcCommands.SetPin, NewPin = ServiceHarness.Pin });
            Assert.Equal("PIN saved.", set.Message);
            var status = await IpcClient.SendAsync(new IpcRequest { Cmd = IpcCommands.Status });
            Assert.True(status.Status!.PinSet);
            Assert.Null(status.Status.HelperName);
            Assert.Equal("Unknown command nope", (await IpcClient.SendAsync(new IpcRequest { Cmd = "nope" })).Error);
        }
        finally
        {
            await server.StopAsync(CancellationToken.None);
        }
    }
}
