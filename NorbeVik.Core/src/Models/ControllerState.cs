namespace NorbeVik.Core.Models;

using System.Collections.Immutable;
using DibdProtocol.Model;

/// <summary>
/// Snapshot of the parsed device state. Carries the dictionaries, page
/// entries, and font catalog a Canvas re-render needs — without any UI dependency.
/// </summary>
public record ControllerState(
    ImmutableDictionary<byte, DisplayMessageSpec> Sections,
    ImmutableArray<PageEntry> Pages,
    FontGroupCatalog FontGroups);
