namespace Lorsalin.Common.InstanceLayout;

/// <summary>A package the payload declares: identity and, when known, the sha256 of its <c>.nupkg</c>.</summary>
public sealed record NuGetPackageExpectation(string Id, string Version, string? Sha256 = null);
