/*
 * Holds five values as an immutable record that is compared by value.
 */
namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Only Ms and Size are declared nullable.
/// </summary>
public sealed record WwwImageRecord(
    int Res,
    long? Ms,
    long? Size,
    string Sha,
    string Img);
