/*
 * Copies /bin/sleep into a temporary folder under the given name and runs it for 120 seconds, so
 * scans see a process with that name. Dispose kills the process, ignoring one that has already
 * exited, and deletes the folder.
 */
using System.Diagnostics;

namespace ScamEscape.Tests;

/// <summary>A copy of sleep running under a remote-control program's name.</summary>
public sealed class FakeTool : IDisposable
{
    private readonly TempFolder _folder = new();

    public Process Process { get; }

    public FakeTool(string name)
    {
        string program = Path.Combine(_folder.Path, name);
        File.Copy("/bin/sleep", program);
        Process = Process.Start(program, "120");
    }

    public void Dispose()
    {
        try { Process.Kill(); } catch (InvalidOperationException) { }
        Process.Dispose();
        _folder.Dispose();
    }
}
