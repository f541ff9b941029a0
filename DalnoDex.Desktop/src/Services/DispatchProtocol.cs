/*
 * Two dispatch protocols; Category is the zero value, so it is the default.
 */
namespace DalnoDex.Desktop.Services;

public enum DispatchProtocol
{
    Category,
    Legacy
}
