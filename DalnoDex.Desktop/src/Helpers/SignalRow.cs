/*
 * Pairs an integer catalog index with a text label, compared by value.
 */
namespace DalnoDex.Desktop.Helpers
{
    public record SignalRow(int CatalogIndex, string Label);
}
