/*
 * Exception types that each carry a SetupErrorCode and pass their text through SetupError.Format,
 * so every message starts with the numeric code padded to three digits (a code value of 7 gives
 * "SETUP-E007: ..."). Six types fix their code and return it from ErrorCode.
 * InstallationAbortedException takes the code from its caller instead.
 */
using System;

namespace Setup.Core.Errors;

public sealed class Ed25519VerifyException : Exception
{
    public Ed25519VerifyException(string message)
        : base(SetupError.Format(SetupErrorCode.Ed25519VerifyFail, message)) { }

    public Ed25519VerifyException(string message, Exception inner)
        : base(SetupError.Format(SetupErrorCode.Ed25519VerifyFail, message), inner) { }

    public SetupErrorCode ErrorCode => SetupErrorCode.Ed25519VerifyFail;
}

public sealed class SpkiPinException(string message) : Exception(SetupError.Format(SetupErrorCode.SpkiPinMismatch, message))
{
    public SetupErrorCode ErrorCode => SetupErrorCode.SpkiPinMismatch;
}

public sealed class JwtInvalidException : Exception
{
    public JwtInvalidException(string message)
        : base(SetupError.Format(SetupErrorCode.JwtInvalid, message)) { }

    public JwtInvalidException(string message, Exception inner)
        : base(SetupError.Format(SetupErrorCode.JwtInvalid, message), inner) { }

    public SetupErrorCode ErrorCode => SetupErrorCode.JwtInvalid;
}

/// <summary>
/// Expected and actual hashes survive only inside the formatted message; FileName is the one value
/// kept as a property for callers.
/// </summary>
public sealed class PayloadCorruptException(string fileName, string expected, string actual)
    : Exception(SetupError.Format(SetupErrorCode.Sha256Mismatch,
        $"File '{fileName}' hash mismatch — expected {expected}, got {actual}"))
{
    public SetupErrorCode ErrorCode => SetupErrorCode.Sha256Mismatch;
    public string FileName { get; } = fileName;
}

public sealed class SessionCorruptException : Exception
{
    public SessionCorruptException(string message)
        : base(SetupError.Format(SetupErrorCode.SessionCorrupt, message)) { }

    public SessionCorruptException(string message, Exception inner)
        : base(SetupError.Format(SetupErrorCode.SessionCorrupt, message), inner) { }

    public SetupErrorCode ErrorCode => SetupErrorCode.SessionCorrupt;
}

public sealed class InstallationAbortedException : Exception
{
    /// <summary>
    /// The same code feeds both the message prefix and ErrorCode, so the text and the property
    /// cannot disagree.
    /// </summary>
    public InstallationAbortedException(SetupErrorCode code, string reason)
        : base(SetupError.Format(code, reason))
    {
        ErrorCode = code;
    }

    public InstallationAbortedException(SetupErrorCode code, string reason, Exception inner)
        : base(SetupError.Format(code, reason), inner)
    {
        ErrorCode = code;
    }

    /// <summary>
    /// Read-only and set only by the constructors, unlike the other types, whose ErrorCode is a
    /// fixed expression.
    /// </summary>
    public SetupErrorCode ErrorCode { get; }
}

/// <summary>
/// Version and InstallPath are kept as properties as well as being written into the message, so a
/// caller can read them without parsing text.
/// </summary>
public sealed class FrameworkAlreadyInstalledException(string version, string installPath)
    : Exception(SetupError.Format(SetupErrorCode.FrameworkAlreadyInstalled,
        $"Framework version {version} is already installed at {installPath}. " +
        $"Remove it manually if you want to reinstall."))
{
    public SetupErrorCode ErrorCode => SetupErrorCode.FrameworkAlreadyInstalled;
    public string Version  { get; } = version;
    public string InstallPath { get; } = installPath;
}
