/*
 * Federation registration string codes, equal to the matching InstallInputErrorCodes values.
 */
namespace Setup.Core.Federation;

public static class FederationErrorCodes
{
    public const string RegisterFailed = "FEDERATION_REGISTER_FAILED";
    public const string RegisterPending = "FEDERATION_REGISTER_PENDING";
}
