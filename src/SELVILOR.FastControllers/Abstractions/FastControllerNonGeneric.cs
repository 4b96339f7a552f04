/*
 * Non-generic base for controllers with no request and a NoResponse response type.
 */
namespace SELVILOR.FastControllers.Abstractions;

public abstract class FastController : FastControllerWithoutRequest;
