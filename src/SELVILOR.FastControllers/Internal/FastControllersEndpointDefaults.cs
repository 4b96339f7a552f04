/*
 * Holds endpoint-wide routing defaults. VersionPrefix starts as "v"; the other values stay null
 * unless set.
 */
namespace SELVILOR.FastControllers.Internal;

internal sealed class FastControllersEndpointDefaults
{
    public string? RoutePrefix { get; init; }

    public string VersionPrefix { get; init; } = "v";

    public int? DefaultVersion { get; init; }

    public int? PathSegmentGrouping { get; init; }
}
