using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace SELVILOR.FastControllers.Testing;

/// <summary>
/// Static helpers for creating JWT bearer tokens used in tests.
/// </summary>
public static class JwtBearer
{
    /// <summary>
    /// Creates a JWT bearer token from mutable test options.
    /// </summary>
    /// <param name="configure">
    /// Configures issuer, audience, signing, expiration, and user values.
    /// </param>
    /// <returns>
    /// Serialized JWT token text with the <c>Bearer</c> scheme omitted.
    /// </returns>
    public static string CreateToken(Action<JwtTokenOptions> configure)
    {
        // Checked before the options are built so a missing callback fails at once and not inside
        // configure.
        ArgumentNullException.ThrowIfNull(configure);

        var options = new JwtTokenOptions();
        configure(options);
        // The checks run after configure so they see the caller's values; SigningKey is known to
        // be non-empty after this, which the null-forgiving use below relies on.
        Validate(options);

        var signingKey = new SymmetricSecurityKey(
            Encoding.UTF8.GetBytes(options.SigningKey!));

        var signingCredentials = new SigningCredentials(
            signingKey,
            options.SigningAlgorithm);

        // The list is copied so that adding roles and values does not change the caller's Claims
        // collection.
        var claims = new List<Claim>(options.User.Claims);

        // ClaimTypes.Role is the standard role claim type, so tokens read back by the handler
        // keep it and IsInRole checks succeed.
        foreach (var role in options.User.Roles)
        {
            claims.Add(
                new Claim(
                    ClaimTypes.Role,
                    role));
        }

        foreach (var pair in options.User.Values)
        {
            // Null values are skipped because a claim cannot hold a null value; setting a key to
            // null therefore leaves it out of the token.
            if (pair.Value is null)
            {
                continue;
            }

            claims.Add(
                new Claim(
                    pair.Key,
                    pair.Value));
        }

        // notBefore is the current time, so a validator with no clock skew may reject a token used
        // in the same instant it was made. An expiry already past leaves notBefore out, as it must
        // come before the expiry.
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(
            issuer: options.Issuer,
            audience: options.Audience,
            claims: claims,
            notBefore: now < options.ExpireAt.UtcDateTime ? now : null,
            expires: options.ExpireAt.UtcDateTime,
            signingCredentials: signingCredentials);

        var handler = new JwtSecurityTokenHandler();
        return handler.WriteToken(token);
    }

    private static void Validate(JwtTokenOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Issuer))
        {
            throw new ArgumentException(
                "JWT issuer is required.",
                nameof(options));
        }

        if (string.IsNullOrWhiteSpace(options.Audience))
        {
            throw new ArgumentException(
                "JWT audience is required.",
                nameof(options));
        }

        if (string.IsNullOrWhiteSpace(options.SigningKey))
        {
            throw new ArgumentException(
                "JWT signing key is required.",
                nameof(options));
        }

        // ExpireAt defaults to one hour ahead, so this only trips when a caller sets it back to
        // default explicitly.
        if (options.ExpireAt == default)
        {
            throw new ArgumentException(
                "JWT expiration is required.",
                nameof(options));
        }
    }
}
