namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Immutable description of an active verbosity elevation, as observed through
/// <see cref="ILogHandler.VerbosityElevation"/>.
/// </summary>
/// <remarks>
/// <para>
/// This record carries the data the Handler needs to enforce an elevation's
/// behaviour — when it expires and what floor applies once it does. How an
/// elevation is *created* (who the authorised callers are, what operation grants
/// one) is deliberately not this type's concern: it is established by the IAM /
/// configuration layer and handed to the Handler.
/// </para>
/// </remarks>
/// <param name="ExpiresAtUtc">
/// The UTC moment the elevation ends, or <see langword="null"/> for a
/// server-wide elevation with no expiry (typically one caused by operator
/// configuration rather than a caller request).
/// </param>
/// <param name="BaselineMinLevel">
/// The <b>absolute</b> floor the Handler falls back to — applied when the
/// moment an expiry passes — taken verbatim, <b>not</b> the value before the
/// elevation.
/// </param>
/// <param name="BaselineCategories">
/// <b>Category-level</b> fallback rules applied alongside
/// <paramref name="BaselineMinLevel"/> — the same prefix shape as
/// <see cref="LogHandlerOptions.Categories"/> (case-insensitive prefix on the
/// composite <c>Category</c> name, first match wins). The merge is a simple
/// "least restrict wins": a category is admitted when EITHER this map OR the
/// effective global floor passes. Authors who want category-targeted
/// attenuation should omit the global (<c>BaselineMinLevel</c> = the
/// <see cref="LogLevel"/> default, <c>0</c>).
/// </param>
/// <remarks>
/// <para>
/// <b>The absolute floor decouples elevation from the "pre-elevation value"</b>.
/// An author who wants to attenuate a category should build a baseline
/// <see cref="VerbosityElevation"/> whose own first floor
/// (<paramref name="BaselineMinLevel"/>) is <i>more restrictive than the current
/// value</i> in effect at lock time, with an empty attenuation map and no
/// <paramref name="ExpiresAtUtc"/>. Because the expiry restore reads from this
/// element rather than what was in place before, an elevation can never
/// "fail-safe" by restoring an un-narrowed level.
/// </para>
/// <para>
/// <b>The baseline's category-level rules (<paramref name="BaselineCategories"/>)
/// fold into the LogHandler's normal level-resolution chain.</b> The merge is
/// "least restrict wins": a category is admitted when EITHER the attenuation
/// map OR the global floor allows it, and neither restricts explicit
/// <c>ILogger.Log</c> calls below <c>Error</c>/<c>Critical</c> (those pass-through
/// guards still bypass every floor).
/// </para>
/// </remarks>
public sealed record VerbosityElevation(
    DateTime? ExpiresAtUtc,
    LogLevel  BaselineMinLevel,
    IReadOnlyDictionary<string, string> BaselineCategories);
