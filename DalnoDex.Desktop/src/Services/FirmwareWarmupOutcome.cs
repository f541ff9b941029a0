/*
 * Four warmup results; Skipped is the zero value and thus the default.
 */
namespace DalnoDex.Desktop.Services;

public enum FirmwareWarmupOutcome
{
    Skipped,
    Reached,
    WireNotReached,
    NoResponse
}
