namespace Evnora.Tray;

using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

internal static class FolderAcl
{
    /// <summary>
    /// True when the downloaded installer may be run: either the folder is the default updates folder,
    /// or the folder, marker and installer all have an owner and write-bearing ACEs that check out as
    /// admin-controlled (FolderTrust).
    /// </summary>
    public static bool IsTrustedUpdate(ServiceController service, string updatesDir, string marker, string installer)
    {
        var defaultUpdatesDir = Path.Combine(ServiceController.DefaultDataDir, "updates");
        if (string.Equals(Path.GetFullPath(updatesDir), Path.GetFullPath(defaultUpdatesDir), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only requested once the default-folder shortcut is not taken.
        var serviceSid = service.ServiceAccountSid();
        // Any failure while reading security info, such as a missing file or denied access, counts
        // as untrusted.
        try
        {
            // All three must pass, and evaluation stops at the first failure.
            return Check(new DirectoryInfo(updatesDir).GetAccessControl(), serviceSid)
                && Check(new FileInfo(marker).GetAccessControl(), serviceSid)
                && Check(new FileInfo(installer).GetAccessControl(), serviceSid);
        }
        catch
        {
            return false;
        }
    }

    private static bool Check(FileSystemSecurity security, string serviceAccountSid)
    {
        // A missing owner becomes an empty SID, which never matches an admin identity, so the
        // check fails.
        var ownerSid = security.GetOwner(typeof(SecurityIdentifier))?.Value ?? "";
        // Both explicit and inherited rules are included, since either can grant write access.
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
                            .Cast<FileSystemAccessRule>()
                            .Select(r => new AclEntry(r.IdentityReference.Value,
                                                      r.AccessControlType == AccessControlType.Allow,
                                                      (int)r.FileSystemRights));

        return FolderTrust.IsTrusted(ownerSid, rules, serviceAccountSid);
    }
}

internal readonly record struct AclEntry(string Sid, bool Allow, int Rights);
