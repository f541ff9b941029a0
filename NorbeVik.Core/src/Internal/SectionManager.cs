/*
 * Stores one display message spec per section id, where a repeated id replaces the earlier entry.
 * Each spec's per-character color array is copied on the way in and again on every read or
 * snapshot. This keeps writes to that array by callers and the stored entries from reaching one
 * another.
 */
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using System.Collections.Immutable;

namespace NorbeVik.Core.Internal;

internal sealed class SectionManager
{
    private readonly Dictionary<byte, DisplayMessageSpec> sections = [];

    public void SetSection(byte sectionId, DisplayMessageSpec spec)
    {
        sections[sectionId] = CloneSpec(spec);
    }

    public DisplayMessageSpec? GetSection(byte sectionId)
    {
        // An unknown id yields null rather than throwing.
        if (!sections.TryGetValue(sectionId, out var spec))
        {
            return null;
        }

        return CloneSpec(spec);
    }

    public ImmutableDictionary<byte, DisplayMessageSpec> Snapshot()
    {
        var builder = ImmutableDictionary.CreateBuilder<byte, DisplayMessageSpec>();
        foreach (var (key, spec) in sections)
        {
            builder.Add(key, CloneSpec(spec));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// The with-expressions copy the spec and its run member by member, and only the colors array
    /// gets a fresh allocation. The text and all other members are carried over as they stand, and
    /// a run without CharColors keeps null.
    /// </summary>
    private static DisplayMessageSpec CloneSpec(DisplayMessageSpec spec)
    {
        var run = spec.Run;
        NormalizedCharColors? charColors = null;
        if (run.CharColors is { } cc)
        {
            var colors = new int[cc.Colors.Length];
            Array.Copy(cc.Colors, colors, colors.Length);
            charColors = new NormalizedCharColors(cc.Text, colors);
        }

        return spec with { Run = run with { CharColors = charColors } };
    }
}
