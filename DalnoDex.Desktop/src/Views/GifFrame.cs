/*
 * Holds one frame's optional byte grid and delay, defaulting to 100 ms.
 */
using System.Windows;

namespace DalnoDex.Desktop.Views;

public class GifFrame
{
    public byte[,]? Pixels { get; set; }
    public int DelayMs { get; set; } = 100;
}
