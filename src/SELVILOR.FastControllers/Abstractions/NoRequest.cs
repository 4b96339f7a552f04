/*
 * Empty placeholder request; Instance returns its single default value.
 */
namespace SELVILOR.FastControllers.Abstractions;

public readonly record struct NoRequest
{
    public static NoRequest Instance { get; } = new();
}
