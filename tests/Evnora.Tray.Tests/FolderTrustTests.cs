/*
 * Pins down the verdicts FolderTrust.IsTrusted must give for an owner SID, a list of AclEntry
 * rules and the service account's SID. It also expects FolderAcl.IsTrustedUpdate to accept the
 * default updates folder. The constants are sample SIDs and access masks used only as inputs.
 */
namespace Evnora.Tray.Tests;

public sealed class FolderTrustTests
{
    private const string Administrators = "S-1-5-32-544";
    private const string User = "S-1-5-21-1004336348-1177238915-682003330-1001";
    private const string ServiceAccount = "S-1-5-80-1111111111-2222222222-3333333333-4444444444-5555555555";
    private const int FullControl = 0x1F01FF;
    private const int WriteData = 0x2;
    private const int ReadAndExecute = 0x1200A9;

    [Fact]
    public void The_owner_must_be_an_admin_side_identity_or_the_service_account()
    {
        Assert.True(FolderTrust.IsTrusted(Administrators, [], ServiceAccount));
        Assert.True(FolderTrust.IsTrusted(ServiceAccount, [], ServiceAccount));
        Assert.False(FolderTrust.IsTrusted(User, [], ServiceAccount));
        // null! pushes a null service SID past the nullability check. A folder owned by
        // ServiceAccount must then be refused, because there is no service identity to match.
        Assert.False(FolderTrust.IsTrusted(ServiceAccount, [], null!));
    }

    [Fact]
    public void A_foreign_identity_that_may_write_is_refused()
    {
        // Even with an Administrators owner, a single allow rule that grants WriteData to another
        // identity makes the folder untrusted.
        Assert.False(FolderTrust.IsTrusted(Administrators, [new AclEntry(User, true, WriteData)], ServiceAccount));
    }

    [Fact]
    public void Read_deny_placeholder_and_service_account_rules_are_accepted()
    {
        // Each rule here must be tolerated: the user allowed only read and execute, the user
        // denied full control, the "S-1-3-0" entry the test name calls a placeholder, and full
        // control for the service account and Administrators.
        AclEntry[] rules =
        [
            new(User, true, ReadAndExecute),
            new(User, false, FullControl),
            new("S-1-3-0", true, FullControl),
            new(ServiceAccount, true, FullControl),
            new(Administrators, true, FullControl),
        ];

        Assert.True(FolderTrust.IsTrusted(Administrators, rules, ServiceAccount));
    }

    [Fact]
    public void The_default_updates_folder_is_trusted()
    {
        var updates = Path.Combine(ServiceController.DefaultDataDir, "updates");

        // The paths are built from DefaultDataDir, which ignores EVNORA_DATA_DIR. The expectation
        // therefore concerns the default folder on the machine running the tests.
        Assert.True(FolderAcl.IsTrustedUpdate(new ServiceController("Evnora"), updates, Path.Combine(updates, "apply.json"), Path.Combine(updates, "setup.exe")));
    }
}
