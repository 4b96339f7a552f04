/*
 * Empty value type used as the response type parameter where none applies.
 */
namespace SELVILOR.FastControllers.Abstractions;

public readonly record struct NoResponse;
