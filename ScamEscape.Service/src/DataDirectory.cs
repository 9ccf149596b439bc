using System.Security.AccessControl;
using System.Security.Principal;
using ScamEscape.Core;

namespace ScamEscape.Service;

/// <summary>
/// The folder the settings and state are written to. Only SYSTEM and Administrators may change
/// it, so a program running in the person's session can't drop the PIN or the settings.
/// </summary>
public static class DataDirectory
{
    public static void EnsureSecured()
    {
        var folder = Directory.CreateDirectory(AppPaths.DataDir);
        if (!OperatingSystem.IsWindows()) return;

        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const InheritanceFlags all = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, all, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ReadAndExecute, all, PropagationFlags.None, AccessControlType.Allow));
        folder.SetAccessControl(security);
    }
}
