using System.Security.Claims;

namespace SELVILOR.FastControllers.Testing;

/// <summary>
/// Claim/role assertions applied to a generated JWT.
/// </summary>
public sealed class JwtTokenUserOptions
{
    /// <summary>
    /// Additional claims to include in the token.
    /// </summary>
    public List<Claim> Claims { get; } = [];

    /// <summary>
    /// Role values to include in the token.
    /// </summary>
    public List<string> Roles { get; } = [];

    /// <summary>
    /// Additional string claim values encoded into the token.
    /// </summary>
    public IDictionary<string, string?> Values => _values;

    /// <summary>
    /// Ordinal comparison keeps claim keys case-sensitive, so "sub" and "Sub" become two separate
    /// claims.
    /// </summary>
    private readonly Dictionary<string, string?> _values = new(StringComparer.Ordinal);

    /// <summary>
    /// Gets or sets the value for a claim key.
    /// </summary>
    public string? this[string key]
    {
        // Reading a missing key returns null instead of throwing, which is the same as a key
        // stored with a null value.
        get => _values.TryGetValue(key, out var value) ? value : null;
        // Setting a key replaces any earlier value; only one value per key is kept, unlike Claims.
        set => _values[key] = value;
    }
}
