using System.Diagnostics;
using Microsoft.Win32;
using ScamEscape.Core.Browsers;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Native;

namespace ScamEscape.Core.Inventory;

/// <summary>
/// "Check this computer": looks in every place a remote-control program leaves a trace and
/// reports each catalogued tool, control and related, that left at least one. Nothing is changed;
/// the family decides what to do with the result.
/// </summary>
public sealed class RemoteToolInventory(RemoteToolCatalog catalog)
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    public IReadOnlyList<ToolReport> ScanThisComputer()
    {
        var findings = catalog.Tools.ToDictionary(t => t.Id, _ => new List<Finding>());
        void Add(RemoteTool tool, FindingKind kind, string where)
        {
            var finding = new Finding(kind, where);
            if (!findings[tool.Id].Contains(finding)) findings[tool.Id].Add(finding);
        }

        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                string name;
                try { name = p.ProcessName; }
                catch (InvalidOperationException) { continue; } // exited mid-scan
                var path = catalog.HasPathMarkers ? ProcessPaths.Get(p.Id) : null;
                if (catalog.MatchProgram(name, path, included: true) is { } tool)
                    Add(tool, FindingKind.RunningNow, name);
            }
        }

        if (OperatingSystem.IsWindows())
        {
            using (var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                foreach (var service in services?.GetSubKeyNames() ?? [])
                {
                    using var key = services!.OpenSubKey(service);
                    if (catalog.MatchServiceFull(service, key?.GetValue("DisplayName") as string,
                            key?.GetValue("ImagePath") as string, included: true) is { } tool)
                        Add(tool, FindingKind.WindowsService, service);
                }
            }

            foreach (var (hive, path) in RegistryPlaces(UninstallKey))
            {
                using var uninstall = hive.OpenSubKey(path);
                foreach (var entry in uninstall?.GetSubKeyNames() ?? [])
                {
                    using var key = uninstall!.OpenSubKey(entry);
                    if (key?.GetValue("DisplayName") is not string shown) continue;
                    foreach (var tool in catalog.Tools.Where(t => t.InstallNames?.Any(n =>
                                 shown.StartsWith(n, StringComparison.OrdinalIgnoreCase)) == true))
                        Add(tool, FindingKind.InstalledProgram, shown);
                }
            }

            foreach (var (hive, path) in RegistryPlaces(RunKey))
            {
                using var run = hive.OpenSubKey(path);
                foreach (var value in run?.GetValueNames() ?? [])
                {
                    if (run!.GetValue(value) is not string command) continue;
                    foreach (var tool in catalog.Tools.Where(t => t.Processes.Any(n =>
                                 command.Contains(n + ".exe", StringComparison.OrdinalIgnoreCase))))
                        Add(tool, FindingKind.StartsWithWindows, value);
                }
            }
        }

        // The special folders and the files at the top of the shared ones are read once, not per tool.
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var programRoots = Known(Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86).ToList();
        var dataRoots = Known(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData).ToList();
        string[] userFiles = [.. SafeFiles(Downloads), .. SafeFiles(Desktop)];
        string[] programDataFiles = [.. SafeFiles(programData)];
        foreach (var tool in catalog.Tools)
        {
            var folders = FolderNames(tool);
            foreach (var root in programRoots)
                foreach (var folder in folders.Select(f => Path.Combine(root, f)).Where(Directory.Exists))
                    Add(tool, FindingKind.ProgramFound, folder);

            foreach (var root in dataRoots)
                foreach (var folder in folders.Select(f => Path.Combine(root, f)).Where(Directory.Exists))
                    Add(tool, FindingKind.DataFolderFound, folder);

            foreach (var file in ProgramFiles(tool, userFiles))
                Add(tool, FindingKind.FileOnComputer, file);

            if (programData.Length > 0)
                foreach (var file in ProgramFiles(tool, [.. programDataFiles, .. folders.SelectMany(f => SafeFiles(Path.Combine(programData, f)))]))
                    Add(tool, FindingKind.ProtectedFileOnComputer, file);
        }

        return catalog.Tools.Where(t => findings[t.Id].Count > 0)
            .Select(t => new ToolReport(t, findings[t.Id])).ToList();
    }

    /// <summary>The sentence on the check window's card for one finding.</summary>
    public static string Describe(Finding finding) => finding.Kind switch
    {
        FindingKind.RunningNow => "Running right now",
        FindingKind.WindowsService => $"Installed as a Windows service ({finding.Where})",
        FindingKind.InstalledProgram => $"Listed in installed apps as {finding.Where}",
        FindingKind.StartsWithWindows => "Set to start with Windows",
        FindingKind.ProgramFound => $"Program folder: {finding.Where}",
        FindingKind.DataFolderFound => $"Its settings folder in your account: {finding.Where}",
        FindingKind.FileOnComputer when Downloads.Length > 0 && finding.Where.StartsWith(Downloads, StringComparison.OrdinalIgnoreCase)
            => $"Program file in your Downloads: {finding.Where}",
        FindingKind.FileOnComputer => $"Program file on your Desktop: {finding.Where}",
        FindingKind.ProtectedFileOnComputer => $"Program file only an administrator can remove: {finding.Where}",
        _ => finding.Where,
    };

    /// <summary>The user's Downloads folder; empty where the system has no user profile.</summary>
    private static string Downloads =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { Length: > 0 } home ? Path.Combine(home, "Downloads") : "";

    private static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>The folder names a tool installs under: its name and the names it is installed as.</summary>
    private static List<string> FolderNames(RemoteTool tool) =>
        tool.InstallNames is { } names ? [tool.Name, .. names.Where(n => n != tool.Name)] : [tool.Name];

    /// <summary>Only the special folders this system has: an empty path would combine into a relative one.</summary>
    private static IEnumerable<string> Known(params Environment.SpecialFolder[] folders) =>
        folders.Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct();

    /// <summary>The tool's program files (a process name + ".exe") among these files.</summary>
    private static IEnumerable<string> ProgramFiles(RemoteTool tool, IEnumerable<string> files)
    {
        var wanted = tool.Processes.Select(p => p + ".exe").ToHashSet(StringComparer.OrdinalIgnoreCase);
        return files.Where(f => wanted.Contains(Path.GetFileName(f)));
    }

    // A folder that is missing or can't be read is a folder we simply don't look in; an empty path
    // (a special folder this system lacks) is never read as a relative one.
    private static IEnumerable<string> SafeFiles(string dir) =>
        dir.Length > 0 ? SessionFileCleaner.SafeEnumerateFiles(dir) : [];

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<(RegistryKey Hive, string Path)> RegistryPlaces(string path) =>
    [
        (Registry.LocalMachine, path),
        (Registry.LocalMachine, path.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\")),
        (Registry.CurrentUser, path),
    ];
}
