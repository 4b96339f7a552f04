/*
 * Registers what the endpoints need: the IEndpoint classes found by scanning assemblies, an any-of
 * authorization handler, and optionally authentication and authorization. The WithAuth overloads
 * either set up JWT bearer through AddAuthenticationJwtBearer or let the caller fill an
 * AuthenticationBuilder. They then add authorization, with or without a callback, and finish with
 * AddFastControllers. FastControllersOptions gathers the assemblies to scan before the type search
 * runs.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SELVILOR.FastControllers.Abstractions;
using SELVILOR.FastControllers.Internal;

namespace SELVILOR.FastControllers.Extensions;

public static class FastControllersServiceCollectionExtensions
{
  public static IServiceCollection AddFastControllersWithAuth(
    this IServiceCollection services,
    Action<JwtAuthenticationOptions> configureJwtAuthentication,
    Action<JwtBearerOptions>? configureJwtBearer = null,
    Action<FastControllersOptions>? configureFastControllers = null,
    Action<AuthorizationOptions>? configureAuthorization = null)
  {
    return AddFastControllersWithAuth(services, "Bearer", configureJwtAuthentication, configureJwtBearer,
      configureFastControllers, configureAuthorization);
  }

  public static IServiceCollection AddFastControllersWithAuth(
    this IServiceCollection services,
    string defaultScheme,
    Action<JwtAuthenticationOptions> configureJwtAuthentication,
    Action<JwtBearerOptions>? configureJwtBearer = null,
    Action<FastControllersOptions>? configureFastControllers = null,
    Action<AuthorizationOptions>? configureAuthorization = null)
  {
    services.AddAuthenticationJwtBearer(defaultScheme, configureJwtAuthentication, configureJwtBearer);

    if(configureAuthorization is null)
    {
      services.AddAuthorization();
    }
    else
    {
      services.AddAuthorization(configureAuthorization);
    }

    services.AddFastControllers(configureFastControllers);

    return services;
  }

  public static IServiceCollection AddFastControllersWithAuth(
    this IServiceCollection services,
    string defaultScheme,
    Action<FastControllersOptions>? configureFastControllers = null,
    Action<AuthorizationOptions>? configureAuthorization = null)
  {
    // Passing configureAuthentication: null selects the AuthenticationBuilder overload, so only
    // the default scheme is set and no handler is added here.
    return services.AddFastControllersWithAuth(defaultScheme, configureAuthentication: null, configureFastControllers,
      configureAuthorization);
  }

  public static IServiceCollection AddFastControllers(this IServiceCollection services,
    Action<FastControllersOptions>? configure = null)
  {
    // TryAddEnumerable skips the handler when the same implementation is already registered, so
    // repeated calls add it only once.
    services.TryAddEnumerable(
      ServiceDescriptor.Singleton<IAuthorizationHandler, AnyOfAuthorizationHandler>());

    var options = new FastControllersOptions();
    // The library assembly and the entry assembly are scanned by default. Scan drops the entry
    // assembly when it is null, and configure can add more assemblies.
    options.Scan(typeof(FastControllersServiceCollectionExtensions).Assembly, Assembly.GetEntryAssembly()!);

    configure?.Invoke(options);

    var endpointType = typeof(IEndpoint);
    // Distinct keeps an assembly listed twice, such as the entry assembly added again by
    // configure, from being searched twice.
    foreach(var type in options.Assemblies
      .Distinct()
      .SelectMany(assembly => assembly.GetTypes())
      .Where(type => type is not null &&
                     type.IsClass &&
                     !type.IsAbstract &&
                     !type.IsNestedPrivate &&
                     endpointType.IsAssignableFrom(type)))
    {
      // The concrete type is registered for direct resolution and also as one IEndpoint among
      // many. Both Try calls skip registrations that already exist, so calling AddFastControllers
      // again adds no duplicates.
      services.TryAddTransient(type);
      services.TryAddEnumerable(ServiceDescriptor.Transient(endpointType, type));
    }

    return services;
  }

  public static IServiceCollection AddFastControllersWithAuth(
    this IServiceCollection services,
    string defaultScheme,
    Action<AuthenticationBuilder>? configureAuthentication,
    Action<FastControllersOptions>? configureFastControllers = null,
    Action<AuthorizationOptions>? configureAuthorization = null)
  {
    // The given scheme becomes the default, and callers add their own handlers through the
    // builder.
    var authenticationBuilder = services.AddAuthentication(defaultScheme);
    configureAuthentication?.Invoke(authenticationBuilder);

    if(configureAuthorization is null)
    {
      services.AddAuthorization();
    }
    else
    {
      services.AddAuthorization(configureAuthorization);
    }

    services.AddFastControllers(configureFastControllers);

    return services;
  }
}

public sealed class FastControllersOptions
{
  private readonly List<Assembly> _assemblies = [];

  public IReadOnlyCollection<Assembly> Assemblies => _assemblies;

  public FastControllersOptions Scan(params Assembly[] assemblies)
  {
    foreach(var assembly in assemblies)
    {
      if(assembly is not null)
      {
        _assemblies.Add(assembly);
      }
    }

    return this;
  }
}
