/*
 * Enumerates two token signing styles, Symmetric and Base64Symmetric.
 */
namespace SELVILOR.FastControllers.Extensions;

public enum TokenSigningStyle
{
    Symmetric,
    Base64Symmetric
}
