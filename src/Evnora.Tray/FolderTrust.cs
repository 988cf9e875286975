namespace Evnora.Tray;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Decides whether an update folder's security facts can be trusted: the owner must be an admin-side
/// identity or the service account, and no other identity may hold an allow rule with write rights.
/// Pure: takes the parsed security facts, not the Windows Security API.
/// </summary>
internal static class FolderTrust
{
    /// <summary>
    /// Any one of these bits makes an allow rule write-bearing.
    /// </summary>
    private const int WriteRights = 0x500C0046; // GENERIC_WRITE | GENERIC_ALL | WRITE_OWNER | WRITE_DAC | DeleteSubdirectoriesAndFiles | AppendData | WriteData

    private static readonly string[] SystemSids =
        ["S-1-5-18", "S-1-5-32-544", "S-1-5-19", "S-1-5-20", "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"];

    private static readonly string[] Placeholders = ["S-1-3-0", "S-1-3-4"]; // CREATOR OWNER, OWNER RIGHTS

    public static bool IsTrusted(string ownerSid, IEnumerable<AclEntry> rules, string serviceAccountSid)
    {
        // A null service SID never matches, so only the fixed list counts.
        bool admin(string sid) => SystemSids.Contains(sid) || (serviceAccountSid is not null && sid == serviceAccountSid);

        return admin(ownerSid)
            && rules.All(r => !r.Allow || (r.Rights & WriteRights) == 0 || admin(r.Sid) || Placeholders.Contains(r.Sid));
    }
}
