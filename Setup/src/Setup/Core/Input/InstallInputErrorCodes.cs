/*
 * String error codes for installer input checks, grouped by what they concern: missing arguments,
 * install directory, instance name, main URL, federation registration, ports, and cancellation.
 * Each value is its member name in upper snake case. The two federation codes equal the
 * FederationErrorCodes values, so a result can be matched against either class.
 */
namespace Setup.Core.Input;

public static class InstallInputErrorCodes
{
    public const string MissingArgument = "MISSING_ARGUMENT";
    public const string InstallDirInvalid = "INSTALL_DIR_INVALID";
    public const string InstallDirNotWritable = "INSTALL_DIR_NOT_WRITABLE";
    public const string InstanceNameRequired = "INSTANCE_NAME_REQUIRED";
    public const string InstanceNameInvalid = "INSTANCE_NAME_INVALID";
    public const string MainUrlRequired = "MAIN_URL_REQUIRED";
    public const string MainUrlInvalid = "MAIN_URL_INVALID";
    public const string MainUrlUnreachable = "MAIN_URL_UNREACHABLE";
    public const string MainUrlNotLorsalin = "MAIN_URL_NOT_LORSALIN";
    public const string MainUrlNotMain = "MAIN_URL_NOT_MAIN";
    public const string FederationRegisterFailed = "FEDERATION_REGISTER_FAILED";
    public const string FederationRegisterPending = "FEDERATION_REGISTER_PENDING";
    public const string InvalidPort = "INVALID_PORT";
    public const string PortInUse = "PORT_IN_USE";
    public const string PortDuplicate = "PORT_DUPLICATE";
    public const string PortInventoryUnavailable = "PORT_INVENTORY_UNAVAILABLE";
    public const string Cancelled = "CANCELLED";
}
