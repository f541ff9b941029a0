using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Lightweight selectable FID wrapper that shows the field name together with its hex value.
/// </summary>
public class FidDisplayItem
{
    public DibdNetV2FieldId Fid { get; }
    public string DisplayName { get; }

    public FidDisplayItem(DibdNetV2FieldId fid)
    {
        Fid = fid;
        // The cast keeps only the low byte, shown as two uppercase hex digits: value 10 gives
        // "0x0A".
        DisplayName = $"{fid} (0x{(byte)fid:X2})";
    }

    /// <summary>
    /// Text-based displays of this item show the same label.
    /// </summary>
    public override string ToString() => DisplayName;
}
