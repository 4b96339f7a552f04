namespace SELVILOR.FastControllers.Internal;

/// <summary>
/// Internal so only this library's discovery applies these defaults.
/// </summary>
internal interface IEndpointRouteDefaultsAware
{
    /// <summary>
    /// Applies endpoint default settings from FastControllers discovery.
    /// Endpoints should only fill unspecified values.
    /// </summary>
    void ApplyEndpointRouteDefaults(FastControllersEndpointDefaults defaults);
}
