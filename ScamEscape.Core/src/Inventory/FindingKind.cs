namespace ScamEscape.Core.Inventory;

/// <summary>Why we found something - drives the mandatory explanation in the UI.</summary>
public enum FindingKind
{
    /// <summary>A process is running right now.</summary>
    RunningNow,
    /// <summary>A Windows service is registered (may not be running).</summary>
    WindowsService,
    /// <summary>Found in an Uninstall registry entry.</summary>
    InstalledProgram,
    /// <summary>Set to start with Windows.</summary>
    StartsWithWindows,
    /// <summary>Just a file on disk - least reliable, shown last and labelled softly.</summary>
    FileOnComputer,
    /// <summary>The program file where only an administrator can remove it (ProgramData).</summary>
    ProtectedFileOnComputer,
    /// <summary>A folder of the program under Program Files.</summary>
    ProgramFound,
    /// <summary>A folder of the program's data under the user's AppData.</summary>
    DataFolderFound
}
