/*
 * Lists the processes that hold an established TCP connection to a non-local remote address, by
 * reading the system TCP tables through iphlpapi. PidsWithExternalConnections fills one shared set
 * from the IPv4 table and then the IPv6 table, and Collect does the reading for each family.
 * Collect keeps only established rows whose remote end fails IsLocal. A missing native library or
 * export stops the scan, and the caller gets whatever was collected up to that point.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace ScamEscape.Core.Native;

/// <summary>
/// Which processes have a live outbound TCP connection.
/// </summary>
public static class TcpConnections
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const uint MIB_TCP_STATE_ESTAB = 5;

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public uint OwningPid;
    }

    /// <summary>
    /// The IPv6 addresses are fixed 16-byte buffers. That is why this struct is unsafe, and why
    /// Collect must be unsafe to wrap RemoteAddr in a span.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct MIB_TCP6ROW_OWNER_PID
    {
        public fixed byte LocalAddr[16];
        public uint LocalScopeId;
        public uint LocalPort;
        public fixed byte RemoteAddr[16];
        public uint RemoteScopeId;
        public uint RemotePort;
        public uint State;
        public uint OwningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

    /// <summary>PIDs owning an established IPv4 or IPv6 connection whose remote end isn't local.</summary>
    public static HashSet<int> PidsWithExternalConnections()
    {
        var pids = new HashSet<int>();
        try
        {
            Collect(AF_INET, pids);
            Collect(AF_INET6, pids);
        }
        // A missing library or export is not worth a crash; return what was collected.
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return pids;
    }

    /// <summary>
    /// The first native call, with a null buffer, only reports the needed size into size. The loop
    /// then fills the buffer and reallocates whenever the call reports that the buffer is too
    /// small. Any other error leaves the set unchanged for this family.
    /// </summary>
    private static unsafe void Collect(int af, HashSet<int> pids)
    {
        const int NO_ERROR = 0, ERROR_INSUFFICIENT_BUFFER = 122;
        var size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, TCP_TABLE_OWNER_PID_ALL, 0);
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            // Table growth between the size query and the fill is possible; a retry is preferable to a drop.
            while (true)
            {
                var result = GetExtendedTcpTable(buffer, ref size, false, af, TCP_TABLE_OWNER_PID_ALL, 0);
                if (result == NO_ERROR) break;
                if (result != ERROR_INSUFFICIENT_BUFFER) return;
                buffer = Marshal.ReAllocHGlobal(buffer, size);
            }

            // The table is a 32-bit row count followed by the rows packed back to back.
            var count = Marshal.ReadInt32(buffer);
            var offset = IntPtr.Add(buffer, 4);
            for (var i = 0; i < count; i++)
            {
                bool external;
                int pid;
                if (af == AF_INET)
                {
                    var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(offset);
                    // The offset moves past the row before the state check, so a skipped row still
                    // keeps the next read aligned.
                    offset = IntPtr.Add(offset, Marshal.SizeOf<MIB_TCPROW_OWNER_PID>());
                    if (row.State != MIB_TCP_STATE_ESTAB) continue;
                    external = !IsLocal(new IPAddress(row.RemoteAddr));
                    pid = (int)row.OwningPid;
                }
                else
                {
                    var row = Marshal.PtrToStructure<MIB_TCP6ROW_OWNER_PID>(offset);
                    offset = IntPtr.Add(offset, Marshal.SizeOf<MIB_TCP6ROW_OWNER_PID>());
                    if (row.State != MIB_TCP_STATE_ESTAB) continue;
                    external = !IsLocal(new IPAddress(new ReadOnlySpan<byte>(row.RemoteAddr, 16)));
                    pid = (int)row.OwningPid;
                }
                // The set is capped; connections that stay open show up again on the next scan.
                if (pid > 4 && external && pids.Count < 8192) pids.Add(pid);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    internal static bool IsLocal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);
    }
}
