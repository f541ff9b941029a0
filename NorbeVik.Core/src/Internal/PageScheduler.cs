/*
 * Keeps page entries in insertion order, and Snapshot copies them into an immutable array, so
 * later Add or Clear calls leave returned snapshots unchanged.
 */
using System.Collections.Immutable;
using NorbeVik.Core.Models;

namespace NorbeVik.Core.Internal;

internal sealed class PageScheduler
{
    private readonly List<PageEntry> pages = [];

    public void Clear()
    {
        pages.Clear();
    }

    public void Add(PageEntry entry)
    {
        pages.Add(entry);
    }

    public ImmutableArray<PageEntry> Snapshot()
    {
        return pages.ToImmutableArray();
    }
}
