/*
 * The three-way Yes, No or Cancel answer that ShowSaveConfirmAsync returns.
 */
namespace DalnoDex.Desktop.Services;

public enum ConfirmResult
{
    Yes,
    No,
    Cancel
}
