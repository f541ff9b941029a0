/*
 * Carries eight font byte arrays, an English and a Korean one for each of groups 0 to 3, all empty
 * by default. Multi builds a catalog by copying the caller's arrays into immutable arrays. It
 * requires group 0's pair and leaves any omitted group empty. Single is Multi with only group 0
 * supplied.
 */
using System.Collections.Immutable;

namespace NorbeVik.Core.Models;

public sealed record FontGroupCatalog
{
    /// <summary>
    /// Shared instance with all eight arrays empty, which FontGroupStore uses as its starting
    /// value.
    /// </summary>
    public static FontGroupCatalog Empty { get; } = new FontGroupCatalog();

    public ImmutableArray<byte> Group0EngFnt { get; init; } = ImmutableArray<byte>.Empty;
    public ImmutableArray<byte> Group0KorFnt { get; init; } = ImmutableArray<byte>.Empty;
    public ImmutableArray<byte> Group1EngFnt { get; init; } = ImmutableArray<byte>.Empty;
    public ImmutableArray<byte> Group1KorFnt { get; init; } = ImmutableArray<byte>.Empty;
    public ImmutableArray<byte> Group2EngFnt { get; init; } = ImmutableArray<byte>.Empty;
    public ImmutableArray<byte> Group2KorFnt { get; init; } = ImmutableArray<byte>.Empty;
    public ImmutableArray<byte> Group3EngFnt { get; init; } = ImmutableArray<byte>.Empty;
    public ImmutableArray<byte> Group3KorFnt { get; init; } = ImmutableArray<byte>.Empty;

    /// <summary>
    /// Example: Single(a, b) gives Group0EngFnt a copy of a and Group0KorFnt a copy of b, and
    /// groups 1 to 3 stay empty.
    /// </summary>
    public static FontGroupCatalog Single(byte[] engFntBytes, byte[] korFntBytes)
    {
        return Multi(engFntBytes, korFntBytes);
    }

    public static FontGroupCatalog Multi(
        byte[] group0EngFnt,
        byte[] group0KorFnt,
        byte[]? group1EngFnt = null,
        byte[]? group1KorFnt = null,
        byte[]? group2EngFnt = null,
        byte[]? group2KorFnt = null,
        byte[]? group3EngFnt = null,
        byte[]? group3KorFnt = null)
    {
        // Group 0 is mandatory, so null for either of its arrays throws ArgumentNullException.
        // Null for any later group just produces an empty array.
        ArgumentNullException.ThrowIfNull(group0EngFnt);
        ArgumentNullException.ThrowIfNull(group0KorFnt);

        // ImmutableArray.Create copies each array, so later edits to the caller's byte arrays do
        // not change the catalog.
        return new FontGroupCatalog
        {
            Group0EngFnt = ImmutableArray.Create(group0EngFnt),
            Group0KorFnt = ImmutableArray.Create(group0KorFnt),
            Group1EngFnt = group1EngFnt is null ? ImmutableArray<byte>.Empty : ImmutableArray.Create(group1EngFnt),
            Group1KorFnt = group1KorFnt is null ? ImmutableArray<byte>.Empty : ImmutableArray.Create(group1KorFnt),
            Group2EngFnt = group2EngFnt is null ? ImmutableArray<byte>.Empty : ImmutableArray.Create(group2EngFnt),
            Group2KorFnt = group2KorFnt is null ? ImmutableArray<byte>.Empty : ImmutableArray.Create(group2KorFnt),
            Group3EngFnt = group3EngFnt is null ? ImmutableArray<byte>.Empty : ImmutableArray.Create(group3EngFnt),
            Group3KorFnt = group3KorFnt is null ? ImmutableArray<byte>.Empty : ImmutableArray.Create(group3KorFnt)
        };
    }
}
