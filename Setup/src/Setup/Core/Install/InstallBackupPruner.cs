namespace Setup.Core.Install;

/// <summary>Keeps the newest backups of each host directory under <c>{install}/Backup</c>.</summary>
internal static class InstallBackupPruner
{
    /// <summary>Deletes all but the newest <paramref name="keep"/> backups per category.</summary>
    public static void Prune(string installPath, int keep)
    {
        var root = Path.Combine(installPath, InstallLayoutRouter.BackupDirectoryName);
        if (!Directory.Exists(root)) return;

        // "{category}-{yyyyMMddHHmmssfff}": the stamp is fixed-width, so name order is age order.
        foreach (var group in Directory.GetDirectories(root).GroupBy(d => Path.GetFileName(d)[..Math.Max(0, Path.GetFileName(d).LastIndexOf('-'))]))
        {
            foreach (var stale in group.OrderByDescending(d => d, StringComparer.Ordinal).Skip(Math.Max(0, keep)))
            {
                InstallSwapHelper.TryDeleteDirectory(stale);
            }
        }
    }
}
