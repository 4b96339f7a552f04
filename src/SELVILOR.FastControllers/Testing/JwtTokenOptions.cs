namespace SELVILOR.FastControllers.Testing;

/// <summary>
/// Options used to create a JWT bearer token for tests.
/// </summary>
public sealed class JwtTokenOptions
{
    /// <summary>
    /// Token issuer.
    /// </summary>
    public string? Issuer { get; set; }

    /// <summary>
    /// Token audience.
    /// </summary>
    public string? Audience { get; set; }

    /// <summary>
    /// Signing key text, converted to UTF-8 bytes.
    /// </summary>
    public string? SigningKey { get; set; }

    /// <summary>
    /// Signing algorithm. Defaults to <see cref="Microsoft.IdentityModel.Tokens.SecurityAlgorithms.HmacSha256"/>.
    /// </summary>
    public string SigningAlgorithm { get; set; } = Microsoft.IdentityModel.Tokens.SecurityAlgorithms.HmacSha256;

    /// <summary>
    /// Token expiration time.
    /// </summary>
    public DateTimeOffset ExpireAt { get; set; } = DateTimeOffset.UtcNow.AddHours(1);

    /// <summary>
    /// User assertions (claims and roles) encoded into the token.
    /// </summary>
    public JwtTokenUserOptions User { get; } = new();
}
