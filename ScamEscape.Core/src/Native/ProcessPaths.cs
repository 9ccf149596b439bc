using System.ComponentModel;
using System.Diagnostics;

namespace ScamEscape.Core.Native;

/// <summary>Where a running process's program lives.</summary>
public static class ProcessPaths
{
    /// <summary>The executable path, or null when the process is gone or can't be read.</summary>
    public static string? Get(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}
