using System.Diagnostics;
using ScamEscape.Core.Ipc;

namespace ScamEscape.Tests;

public class IpcClientTests
{
    [Fact]
    public async Task SendAsync_without_a_service_is_unreachable_within_the_connect_timeout()
    {
        var clock = Stopwatch.StartNew();
        var response = await IpcClient.SendAsync(new IpcRequest { Cmd = IpcCommands.Status });
        Assert.True(response.Unreachable);
        Assert.False(response.Ok);
        Assert.Equal("ScamEscape service is not running", response.Error);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), clock.Elapsed.ToString());
    }
}
