/*
 * Alert severities; Error is the zero value, matching ShowAlertAsync's default type.
 */
namespace DalnoDex.Desktop.Services;

public enum AlertType
{
    Error,
    Warning,
    Info
}
