/*
 * Outcome of fetching a package; Ok is 0, the default value.
 */
namespace Lorsalin.Common.FeedAcquisition;

internal enum NupkgFetchStatus
{
    Ok,
    NotFound,
    Unreachable,
    NoCredential,
}
