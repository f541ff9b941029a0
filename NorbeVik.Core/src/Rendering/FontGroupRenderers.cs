namespace NorbeVik.Core.Rendering;

using System.Collections.Immutable;
using NorbeVik.Core.Models;
using DibdProtocol.Image;

/// <summary>
/// Loaded FNT renderers, indexed by DEC font group id.
///
/// <para>DEC pairs exactly ONE ENG + ONE KOR FNT per group (SRS doc 요구사항
/// §3.1.2 line 94-98, §3.2.2 line 123-125). G0 ENG 16, G0 KOR 16, G1 ENG 16,
/// G1 KOR 24, G2 ENG 16, G2 KOR 32, G3 ENG 16, G3 KOR 48 → byte layout
/// group*64, *128, +32, +96, +64.</para>
///
/// <para>This holder makes the HTML preview match the device byte-for-byte:
/// HTML used the exported HEX as-is, while the device un-XORs the
/// stored payload and reads each region with its native stride.</para>
/// </summary>
public sealed record FontGroupRenderers
{
    public FontGroupRenderers(
        FntRenderer group0,
        FntRenderer? group1 = null,
        FntRenderer? group2 = null,
        FntRenderer? group3 = null)
    {
        // Group0 is the only slot that must be present; groups 1 to 3 stay null when no font was
        // loaded for them.
        ArgumentNullException.ThrowIfNull(group0);
        Group0 = group0;
        Group1 = group1;
        Group2 = group2;
        Group3 = group3;
    }

    public FntRenderer Group0 { get; }
    public FntRenderer? Group1 { get; }
    public FntRenderer? Group2 { get; }
    public FntRenderer? Group3 { get; }

    /// <summary>
    /// Build a renderer set from a <see cref="FontGroupCatalog"/> using the
    /// supplied loader delegate (which accepts the already-un-XORed ENG / KOR
    /// byte arrays). Empty arrays for a group leave that slot null. Group0 is
    /// mandatory — pass FntRenderer.Default via the loader if the HEX dump did
    /// not carry one.
    /// </summary>
    public static FontGroupRenderers FromCatalog(
        FontGroupCatalog catalog,
        Func<ImmutableArray<byte>, ImmutableArray<byte>, FntRenderer> loader)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(loader);

        // A null from the loader becomes an ArgumentException naming the loader, instead of the
        // constructor's null check naming group0.
        var g0 = loader(catalog.Group0EngFnt, catalog.Group0KorFnt) ?? throw new ArgumentException("Group0 loader returned null — Group0 is mandatory.", nameof(loader));
        FntRenderer? g1 = LoadOptional(catalog.Group1EngFnt, catalog.Group1KorFnt);
        FntRenderer? g2 = LoadOptional(catalog.Group2EngFnt, catalog.Group2KorFnt);
        FntRenderer? g3 = LoadOptional(catalog.Group3EngFnt, catalog.Group3KorFnt);
        return new FontGroupRenderers(g0, g1, g2, g3);

        FntRenderer? LoadOptional(ImmutableArray<byte> eng, ImmutableArray<byte> kor)
        {
            // A group needs both its ENG and its KOR array; if either is empty, the loader is not
            // called for it.
            if (eng.IsEmpty || kor.IsEmpty) return null;
            // Whatever the loader returns is kept as is, so a null here leaves that optional group
            // empty.
            return loader(eng, kor);
        }
    }
}
