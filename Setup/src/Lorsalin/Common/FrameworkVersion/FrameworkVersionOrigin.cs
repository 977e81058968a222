/*
 * Where a framework version came from; Unknown is 0, the default value.
 */
namespace Lorsalin.Common.FrameworkVersion;

internal enum FrameworkVersionOrigin
{
    Unknown,
    Assembly,
    Marker,
    ActiveFrameworkFile,
}
