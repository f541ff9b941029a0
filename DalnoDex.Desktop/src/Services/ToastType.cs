/*
 * Toast kinds; ShowToast defaults to Info, not the zero value Success.
 */
namespace DalnoDex.Desktop.Services;

public enum ToastType
{
    Success,
    Info,
    Warning,
    Error
}
