/*
 * Registers JWT bearer authentication under a named scheme, "Bearer" unless another is given, from
 * a signing key supplied as text. The options callback runs once, at registration, and the key is
 * built from it right away. The bearer handler is then set to validate tokens against that key,
 * unless the caller's own bearer callback changes it.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

namespace SELVILOR.FastControllers.Extensions;

public static class AuthenticationJwtBearerServiceCollectionExtensions
{
  public static IServiceCollection AddAuthenticationJwtBearer(
    this IServiceCollection services,
    Action<JwtAuthenticationOptions> configure,
    Action<JwtBearerOptions>? configureJwtBearer = null)
  {
    return AddAuthenticationJwtBearer(services, "Bearer", configure, configureJwtBearer);
  }

  public static IServiceCollection AddAuthenticationJwtBearer(this IServiceCollection services, string scheme,
    Action<JwtAuthenticationOptions> configure, Action<JwtBearerOptions>? configureJwtBearer = null)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(scheme);
    ArgumentNullException.ThrowIfNull(configure);

    var authenticationOptions = new JwtAuthenticationOptions();
    configure(authenticationOptions);

    // This is checked before the key is built, so a missing key fails at startup rather than on
    // the first request.
    if(string.IsNullOrWhiteSpace(authenticationOptions.SigningKey))
    {
      throw new ArgumentException("JWT signing key is required.", nameof(configure));
    }

    var signingKey = CreateSecurityKey(authenticationOptions.SigningKey, authenticationOptions.SigningStyle);

    services.AddAuthentication(scheme)
      .AddJwtBearer(scheme, jwtOptions =>
      {
        jwtOptions.TokenValidationParameters ??= new TokenValidationParameters();
        jwtOptions.TokenValidationParameters.ValidateIssuerSigningKey = true;
        // `??=` keeps a key that is already present. configureJwtBearer runs after these lines, so
        // it can replace the key or any validation setting made here.
        jwtOptions.TokenValidationParameters.IssuerSigningKey ??= signingKey;

        configureJwtBearer?.Invoke(jwtOptions);
      });

    return services;
  }

  private static SecurityKey CreateSecurityKey(string signingKey, TokenSigningStyle signingStyle)
  {
    // Symmetric uses the UTF-8 bytes of the text. Base64Symmetric decodes the text, so invalid
    // Base64 throws FormatException here, at registration.
    return signingStyle switch
    {
      TokenSigningStyle.Symmetric => new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey)),
      TokenSigningStyle.Base64Symmetric => new SymmetricSecurityKey(Convert.FromBase64String(signingKey)),
      _ => throw new ArgumentOutOfRangeException(nameof(signingStyle), signingStyle,
        "Unsupported token signing style."),
    };
  }
}

public sealed class JwtAuthenticationOptions
{
  public string SigningKey { get; set; } = null!;

  public TokenSigningStyle SigningStyle { get; set; }
}
