/*
 * Who holds a port; Free is 0, the default value.
 */
namespace Setup.Core.Input;

public enum PortOwnershipVerdict
{
    Free,
    OwnedByRunningInstall,
    RecordedByInstall,
    Foreign,
}
