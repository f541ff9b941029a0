/*
 * Status codes for applying a frame, where zero means success.
 */
namespace NorbeVik.Core;

public enum ApplyStatus
{
    Ok = 0,
    MalformedFrame = 1,
    UnsupportedOpcode = 2,
    MalformedPayload = 3,
}
