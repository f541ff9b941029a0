/*
 * Result records for loading one display message or every section, carrying the specs, any preview
 * warnings and an optional fatal error.
 */
using System.Collections.Immutable;
using DibdProtocol.Model;

namespace DalnoDex.Desktop.Services.Preview;

public readonly record struct InputResult(DisplayMessageSpec Spec, ImmutableArray<PreviewWarning> Warnings, string? FatalError);

public readonly record struct AllSectionsInputResult(
    IReadOnlyDictionary<byte, DisplayMessageSpec> Sections,
    ImmutableArray<PreviewWarning> Warnings,
    string? FatalError);
