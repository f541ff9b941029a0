/*
 * Declares three tool modes; Move is the zero value, so it is the default.
 */
namespace DalnoDex.Desktop.Helpers;

public enum ToolMode
{
    Move,
    Pen,
    Eyedropper
}
