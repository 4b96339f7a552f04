/*
 * Constant names for a test scheme and three test headers, so every reference to them shares one
 * spelling.
 */
namespace SELVILOR.FastControllers.Testing;

public static class FastControllersTestingDefaults
{
    public const string Scheme = "FastControllersTest";
    public const string UserHeader = "X-Test-User";
    public const string RoleHeader = "X-Test-Role";
    public const string AccessLevelHeader = "X-Test-Access-Level";
}
