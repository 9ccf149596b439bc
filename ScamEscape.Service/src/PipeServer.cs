using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScamEscape.Core;
using ScamEscape.Core.Ipc;

namespace ScamEscape.Service;

/// <summary>
/// Listens on the named pipe. Connections are answered concurrently; one client
/// cannot stall the service or other apps.
/// </summary>
public sealed class PipeServer(CommandHandler handler, ILogger<PipeServer> log) : BackgroundService
{
    /// <summary>
    /// Win32 call that returns the process id of the client on the other end of a connected pipe
    /// instance; the handle passed must be a server end.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            if (OperatingSystem.IsWindows())
            {
                // The ACL is applied at creation, so the first instance already carries it and no
                // client can connect under default security.
                pipe = NamedPipeServerStreamAcl.Create(
                    IpcClient.PipeName,
                    PipeDirection.InOut,
                    // Several apps each hold a connection open at once.
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    pipeSecurity: CreateSecurity());
            }
            else
            {
                // Non-Windows builds get no ACL and no session lookup beyond what ClientSessionId
                // can find.
                pipe = new NamedPipeServerStream(IpcClient.PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }

            try
            {
                // A fresh server instance is created each loop pass, so another client can connect
                // while earlier ones are still being served.
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // This instance never reached a client and is not handed to ServeAsync, so it must
                // be disposed here.
                await pipe.DisposeAsync();
                return;
            }
            catch (IOException)
            {
                // A client that connected and left at once breaks only this instance; it is
                // disposed and the loop goes on waiting for the next client.
                await pipe.DisposeAsync();
                continue;
            }

            // Serve concurrently. Never await the handler inline here.
            _ = Task.Run(() => ServeAsync(pipe, stoppingToken));
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                // Linked to the service token, so shutdown also ends requests in flight, not only
                // the timeout.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A client that connects and sends nothing must not hold an instance forever.
                timeout.CancelAfter(TimeSpan.FromSeconds(60));

                // Only one request line is read per connection; the reply ends the exchange and
                // the pipe is disposed.
                string? line = await IpcClient.ReadLineAsync(pipe, timeout.Token);
                // Null means the client closed before a full line arrived; nothing is written
                // back.
                if (line is null)
                {
                    return;
                }

                IpcResponse response;
                try
                {
                    // A JSON literal null deserializes to null without throwing, hence the
                    // separate "Empty request" reply.
                    var request = JsonSerializer.Deserialize<IpcRequest>(line, Json.Options);
                    // The session is looked up per request, so the handler sees -1 when the client
                    // process has already exited.
                    response = request is null
                        ? IpcResponse.Fail("Empty request")
                        : await handler.HandleAsync(request, ClientSessionId(pipe), timeout.Token);
                }
                catch (JsonException)
                {
                    // Only malformed JSON gets a reply; exceptions from the handler fall through
                    // to the outer catches and the client gets no answer.
                    response = IpcResponse.Fail("Bad request");
                }

                await IpcClient.WriteLineAsync(
                    pipe, JsonSerializer.Serialize(response, Json.Options), timeout.Token);
            }
            catch (IOException) { }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // IO and cancellation are expected from clients that disconnect or time out and
                // are not logged.
                log.LogError(ex, "Request failed");
            }
        }
    }

    /// <summary>
    /// The session of the connected client process, or -1 when it cannot be found.
    /// </summary>
    private static int ClientSessionId(NamedPipeServerStream pipe)
    {
        try
        {
            if (GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint pid))
            {
                // GetProcessById throws ArgumentException when the process has exited since
                // connecting.
                using var client = Process.GetProcessById((int)pid);
                return client.SessionId;
            }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        // kernel32 isn't there off Windows.
        catch (DllNotFoundException) { }
        return -1;
    }

    private static PipeSecurity CreateSecurity()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Any local user can talk to it; commands are PIN-gated where it matters.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // The current account, when not LocalSystem, gets full control.
        var me = WindowsIdentity.GetCurrent().User;
        // LocalSystem already has full control from the first rule, so it is not added twice.
        if (me is not null && !me.IsWellKnown(WellKnownSidType.LocalSystemSid))
        {
            security.AddAccessRule(new PipeAccessRule(me, PipeAccessRights.FullControl, AccessControlType.Allow));
        }
        return security;
    }
}
