/*
 * Numbered setup failure codes that start at 1, so 0 matches no member. Each later member is the
 * one before plus one, so reordering renumbers them.
 */
namespace Setup.Core.Errors;

public enum SetupErrorCode
{
    Ed25519VerifyFail = 1,
    SpkiPinMismatch,
    JwtInvalid,
    Sha256Mismatch,
    PortOccupied,
    ManifestInvalid,
    WizardInputLost,
    SessionCorrupt,
    ManagementReadinessTimeout,
    FrameworkAlreadyInstalled,
    PortInUse,
    HostConfigNotOwnedByServiceAccount,
    WebServerMissing,
    LaunchdBootstrapFailed,
    UnsupportedArchitecture,
    GuiSessionRequired,
    DotnetRuntimeMissing,
}
