/*
 * Maps every registered IEndpoint onto the route builder. When the builder is a WebApplication, it
 * first adds authentication and authorization middleware as the options ask. Options come from a
 * fresh FastControllersMapOptions filled by the caller's callback, and their endpoint section is
 * copied into one FastControllersEndpointDefaults shared by every endpoint that accepts defaults.
 * Endpoints are resolved from a scope that lasts only while mapping, and they are mapped in a
 * fixed order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using SELVILOR.FastControllers.Abstractions;
using SELVILOR.FastControllers.Internal;

namespace SELVILOR.FastControllers.Extensions;

public static class FastControllersEndpointRouteBuilderExtensions
{
  /// <summary>
  /// When these keys are present in the builder's Properties, the matching middleware is treated as
  /// already added and is not added again.
  /// </summary>
  private const string AuthenticationMiddlewareSetKey = "__AuthenticationMiddlewareSet";
  private const string AuthorizationMiddlewareSetKey = "__AuthorizationMiddlewareSet";

  public static WebApplication MapFastControllers(this WebApplication app, bool useAuthentication = true,
    bool useAuthorization = true)
  {
    MapFastControllers(app, options =>
    {
      options.UseAuthentication = useAuthentication;
      options.UseAuthorization = useAuthorization;
    });

    return app;
  }

  public static WebApplication MapFastControllers(this WebApplication app, Action<FastControllersMapOptions> configure)
  {
    var options = BuildMapOptions(configure);

    ApplyAuthMiddleware(app, options);
    MapFastControllersCore(app, options);

    return app;
  }

  /// <summary>
  /// This overload adds no middleware, so the auth flags in the default options have no effect
  /// here.
  /// </summary>
  public static IEndpointRouteBuilder MapFastControllers(this IEndpointRouteBuilder app)
  {
    MapFastControllersCore(app, new FastControllersMapOptions());
    return app;
  }

  public static IEndpointRouteBuilder MapFastControllers(this IEndpointRouteBuilder app,
    Action<FastControllersMapOptions> configure)
  {
    var options = BuildMapOptions(configure);

    // Middleware is applied only when the builder is the WebApplication itself; a route group or
    // any other builder maps endpoints without it.
    if(app is WebApplication webApplication)
    {
      ApplyAuthMiddleware(webApplication, options);
    }

    MapFastControllersCore(app, options);

    return app;
  }

  private static void MapFastControllersCore(IEndpointRouteBuilder app, FastControllersMapOptions options)
  {
    // The scope lets endpoints with scoped dependencies be resolved, and it is disposed when this
    // method returns.
    using var scope = app.ServiceProvider.CreateScope();
    var endpointDefaults = new FastControllersEndpointDefaults
    {
      RoutePrefix = options.Endpoints.RoutePrefix,
      DefaultVersion = options.Endpoints.DefaultVersion,
      PathSegmentGrouping = options.Endpoints.PathSegmentGrouping,
      VersionPrefix = options.Endpoints.VersionPrefix,
    };

    // Ordering by full type name with an ordinal comparison gives the same mapping order on every
    // run, whatever order registration produced.
    foreach(var endpoint in scope.ServiceProvider.GetRequiredService<IEnumerable<IEndpoint>>()
      .OrderBy(endpoint => endpoint.GetType().FullName, StringComparer.Ordinal))
    {
      // Each aware endpoint receives the same defaults instance before it maps itself.
      if(endpoint is IEndpointRouteDefaultsAware aware)
      {
        aware.ApplyEndpointRouteDefaults(endpointDefaults);
      }

      endpoint.MapEndpoint(app);
    }
  }

  private static FastControllersMapOptions BuildMapOptions(Action<FastControllersMapOptions> configure)
  {
    ArgumentNullException.ThrowIfNull(configure);

    var options = new FastControllersMapOptions();
    configure(options);
    return options;
  }

  private static void ApplyAuthMiddleware(WebApplication app, FastControllersMapOptions options)
  {
    if(options.UseAuthentication && !IsAuthenticationMiddlewareRegistered(app))
    {
      app.UseAuthentication();
    }

    if(options.UseAuthorization && !IsAuthorizationMiddlewareRegistered(app))
    {
      app.UseAuthorization();
    }
  }

  private static bool IsAuthenticationMiddlewareRegistered(WebApplication app)
  {
    return ((IApplicationBuilder)app).Properties.ContainsKey(AuthenticationMiddlewareSetKey);
  }

  private static bool IsAuthorizationMiddlewareRegistered(WebApplication app)
  {
    return ((IApplicationBuilder)app).Properties.ContainsKey(AuthorizationMiddlewareSetKey);
  }
}

public sealed class FastControllersMapOptions
{
  public bool UseAuthentication { get; set; } = true;

  public bool UseAuthorization { get; set; } = true;

  public FastControllersEndpointMapOptions Endpoints { get; } = new();
}

public sealed class FastControllersEndpointMapOptions
{
  public string? RoutePrefix { get; set; }

  public int? DefaultVersion { get; set; }

  public int? PathSegmentGrouping { get; set; }

  public string VersionPrefix { get; set; } = "v";
}
