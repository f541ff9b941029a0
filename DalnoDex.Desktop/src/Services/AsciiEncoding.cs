/*
 * Four text encodings; EucKr is the zero value and thus the default.
 */
namespace DalnoDex.Desktop.Services;

public enum AsciiEncoding
{
    EucKr,
    Utf16Be,
    Utf8,
    Utf8Unicode
}
