namespace Setup.Platform.Mac;

/// <summary>
/// macOS service accounts, read with <c>id</c> and created through Directory Services (<c>dscl</c>).
/// </summary>
public static class MacServiceAccount
{
    public static bool Exists(string account) => PlatformProcess.Run("id", "-u", account).ExitCode == 0;

    public static string ReadPrimaryGroupName(string account) => PlatformProcess.Check("id", "-gn", account);

    /// <summary>
    /// Creates a hidden role account with a same-named primary group (no shell, no home) unless it exists;
    /// returns its uid and gid.
    /// </summary>
    public static (int Uid, int Gid) Ensure(string account, Action<string> log)
    {
        if (!Exists(account))
        {
            var id = FreeRoleId();
            string group = "/Groups/" + account, user = "/Users/" + account;
            string[][] steps =
            [
                ["-create", group], ["-create", group, "PrimaryGroupID", id], ["-create", group, "Password", "*"],
                ["-create", user], ["-create", user, "UniqueID", id], ["-create", user, "PrimaryGroupID", id],
                ["-create", user, "UserShell", "/usr/bin/false"], ["-create", user, "NFSHomeDirectory", "/var/empty"],
                ["-create", user, "RealName", "Lorsalin service"], ["-create", user, "Password", "*"],
                ["-create", user, "IsHidden", "1"], ["-append", group, "GroupMembership", account],
            ];
            foreach (var step in steps) PlatformProcess.Check("dscl", [".", .. step]);
            log($"[svc-account] macOS role account '{account}' created (uid=gid={id})");
        }
        return (int.Parse(PlatformProcess.Check("id", "-u", account)), int.Parse(PlatformProcess.Check("id", "-g", account)));
    }

    /// <summary>The highest id in the role-account range (200-400) that no user and no group holds.</summary>
    private static string FreeRoleId()
    {
        var taken = (PlatformProcess.Check("dscl", ".", "-list", "/Users", "UniqueID") + "\n" +
                     PlatformProcess.Check("dscl", ".", "-list", "/Groups", "PrimaryGroupID"))
            .Split('\n')
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault())
            .ToHashSet();
        for (var id = 400; id > 200; id--)
        {
            if (!taken.Contains(id.ToString())) return id.ToString();
        }
        throw new InvalidOperationException("No free role-account id in 201..400.");
    }
}
