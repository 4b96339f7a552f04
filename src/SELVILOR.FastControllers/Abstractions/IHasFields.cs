/*
 * Contract for requests carrying a Fields string, as required by FastControllerWithFields.
 */
namespace SELVILOR.FastControllers.Abstractions;

public interface IHasFields
{
    string Fields { get; }
}
