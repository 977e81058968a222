namespace Setup.Core.Install;

/// <summary>
/// The Update Service's own directory: a sibling of the Application Service root, so replacing that
/// root never touches the supervisor that replaces it.
/// </summary>
public static class UpdateServiceLayout
{
    public static string ResolveDirectory(string installPath) =>
        Path.Combine(installPath, "Services", "Update Service");
}
