/*
 * Two transfer modes, Pla and Bgp; Pla is the zero default.
 */
namespace DalnoDex.Desktop.Services;

public enum TransferMode
{
    Pla,
    Bgp
}
