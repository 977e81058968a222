namespace Setup.Core.Input;

/// <summary>
/// One refused install input: the option it concerns, a code from <see cref="InstallInputErrorCodes"/>
/// and a message for the operator.
/// </summary>
public sealed record InstallInputError(string Field, string Code, string Message);
