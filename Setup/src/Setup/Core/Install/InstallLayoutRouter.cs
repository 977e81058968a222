using Lorsalin.Common.InstanceLayout;

namespace Setup.Core.Install;

/// <summary>Deploys a category's binaries into its host directory with a backup and a rollback step.</summary>
internal static class InstallLayoutRouter
{
    /// <summary>Backups of replaced host directories: <c>{install}/Backup/{category}-{utc timestamp}</c>.</summary>
    internal const string BackupDirectoryName = "Backup";

    /// <summary>
    /// Moves an existing <paramref name="targetRoot"/> aside into the backup folder, then deploys
    /// <paramref name="binariesDir"/> over the restored backup (<see cref="InstancePoolRouter.DeployHostDir"/>:
    /// retained files and preserved config survive). Adds to <paramref name="rollback"/> a step that puts
    /// the backup back in place.
    /// </summary>
    public static IEnumerable<PoolPlacement> DeployServiceOrWebDir(
        string binariesDir,
        string targetRoot,
        string installPath,
        string category,
        string version,
        List<Action> rollback,
        IProgress<string>? progress)
    {
        string? backup = null;
        if (Directory.Exists(targetRoot) && Directory.EnumerateFileSystemEntries(targetRoot).Any())
        {
            backup = Path.Combine(installPath, BackupDirectoryName, category + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            Directory.Move(targetRoot, backup);
            progress?.Report($"Backed up {targetRoot} -> {backup}");
        }

        rollback.Add(() =>
        {
            if (Directory.Exists(targetRoot)) Directory.Delete(targetRoot, recursive: true);
            if (backup is not null) Directory.Move(backup, targetRoot);
        });

        return InstancePoolRouter.DeployHostDir(binariesDir, targetRoot, backup ?? string.Empty, category, version, msg => progress?.Report(msg));
    }
}
