using System.IO.Pipes;
using System.Text.Json;

namespace ScamEscape.Core.Ipc;

/// <summary>Talks to the one privileged service over its pipe.</summary>
public static class IpcClient
{
    /// <summary>Bumped whenever the wire contract (IpcRequest / IpcResponse) breaks
    /// compatibility. An old service on an old pipe is simply unreachable from a new
    /// client, and vice versa.</summary>
    public const string PipeName = "ScamEscape.Service.v2";

    public static async Task<IpcResponse> SendAsync(IpcRequest request, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timer.CancelAfter(timeout ?? TimeSpan.FromSeconds(15));   // a wedged service mustn't wedge us

        try
        {
            await using NamedPipeClientStream pipe = new(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            using CancellationTokenSource connectGate =
                CancellationTokenSource.CreateLinkedTokenSource(timer.Token);
            // With the default, connecting gets 1.5 s of the 15 s budget. A shorter overall
            // timeout still wins because the gate is linked to the timer.
            connectGate.CancelAfter(TimeSpan.FromMilliseconds(1500));   // tiny timeout: absence must fail fast
            try
            {
                await pipe.ConnectAsync(connectGate.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return IpcResponse.NotReached("ScamEscape service is not running");
            }
            // Refuse to talk to a server we cannot identify as the installed service.
            if (!PipeServerCheck.IsGenuine(pipe))
            {
                return IpcResponse.NotReached("ScamEscape service could not be verified");
            }
            await WriteLineAsync(pipe, JsonSerializer.Serialize(request, Json.Options), timer.Token);
            string? line = await ReadLineAsync(pipe, timer.Token);
            return line is null ? IpcResponse.Fail("No response from ScamEscape service")
                : JsonSerializer.Deserialize<IpcResponse>(line, Json.Options)
                    ?? IpcResponse.Fail("Bad response");
        }
        catch (OperationCanceledException)
        {
            return IpcResponse.Fail("ScamEscape service did not respond") with { TimedOut = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or TimeoutException or JsonException)
        {
            return IpcResponse.NotReached("ScamEscape service is not running");
        }
    }

    public static async Task WriteLineAsync(Stream stream, string line, CancellationToken ct)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, ct);
        // Flushing ensures the request has left before the reply is awaited.
        await stream.FlushAsync(ct);
    }

    public static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        MemoryStream buffer = new();
        byte[] one = new byte[1];
        // Reading one byte at a time never consumes anything past the newline. A line longer than
        // 65536 bytes comes back cut at that length.
        while (buffer.Length < 65536)
        {
            int read = await stream.ReadAsync(one, ct);
            if (read == 0) break;
            // Decoding waits for the whole line so multibyte UTF-8 characters are never split.
            if (one[0] == (byte)'\n') return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
            buffer.WriteByte(one[0]);
        }
        // End of stream with no bytes yields null, which SendAsync reports as no response.
        return buffer.Length > 0 ? System.Text.Encoding.UTF8.GetString(buffer.ToArray()) : null;
    }
}

internal static class PipeServerCheck
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(System.IntPtr pipe, out uint serverProcessId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerSessionId(System.IntPtr pipe, out uint serverSessionId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern System.IntPtr OpenProcess(uint access, bool inherit, uint processId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(System.IntPtr process, int flags,
        System.Text.StringBuilder name, ref int size);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(System.IntPtr handle);

    public static bool IsGenuine(NamedPipeClientStream pipe)
    {
        // A pipe namespace collision proves nothing about the process behind it. A SYSTEM
        // service exposes the server process image path; anything else is not ours.
        string expected = System.IO.Path.Combine(AppContext.BaseDirectory, "ScamEscape.Service.exe");
        if (!System.IO.File.Exists(expected))
        {
            // Without the service binary beside us (unit tests, developer source runs) there
            // is nothing to compare against. Real product runtimes carry the service binary
            // beside the agent and always take the process-identity path below.
            return true;
        }

        // The raw handle stays valid only while the pipe is undisposed, and the caller holds it
        // for the whole check.
        System.IntPtr pipeHandle = pipe.SafePipeHandle.DangerousGetHandle();
        // Services run in session 0, so a server in any interactive session is rejected before its
        // image is examined.
        if (!GetNamedPipeServerSessionId(pipeHandle, out uint sessionId) || sessionId != 0) return false;
        if (!GetNamedPipeServerProcessId(pipeHandle, out uint processId)) return false;

        System.IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, inherit: false, processId);
        if (process == System.IntPtr.Zero)
        {
            // A SYSTEM service refused our token. Any other denial is still way too
            // unidentified to talk to with privileged requests.
            return System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 5;
        }
        try
        {
            // Size is in characters on the way in and the written length on the way out. A path
            // over 1024 characters fails the query, and that fails the check.
            System.Text.StringBuilder builder = new(1024);
            int size = builder.Capacity;
            if (!QueryFullProcessImageNameW(process, 0, builder, ref size)) return false;
            return System.StringComparer.OrdinalIgnoreCase.Equals(
                System.IO.Path.GetFullPath(builder.ToString()), System.IO.Path.GetFullPath(expected));
        }
        finally
        {
            // The process handle is closed whether or not the query succeeded.
            CloseHandle(process);
        }
    }
}
