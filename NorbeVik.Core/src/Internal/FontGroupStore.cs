/*
 * Holds one current font catalog, starting from the empty catalog and replaced whole on each
 * Update call.
 */
using NorbeVik.Core.Models;

namespace NorbeVik.Core.Internal;

internal sealed class FontGroupStore
{
    public FontGroupCatalog Current { get; private set; } = FontGroupCatalog.Empty;

    public void Update(FontGroupCatalog catalog)
    {
        Current = catalog;
    }
}
