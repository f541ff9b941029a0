/*
 * Cross-checks the editor's choice tables against the protocol decoders. Each effect and direction
 * index must encode to a byte that EffectDecoder maps back to the same kind and direction. Font
 * heights, hold-time labels and colour swatches must match what FontSizeCodeHelper, BcdDecoder and
 * LedPalette give for the same codes.
 */
using System.Globalization;
using DibdProtocol.Image;
using DibdProtocol.Model;
using NorbeVik.Core.Models;

namespace NorbeVik.Core.Tests.ModelImageFont;

public class EditorDataTests
{
    /// <summary>
    /// Kept in the same order as EditorData.EffectTypes, so index e here is the kind expected back
    /// from choice e.
    /// </summary>
    private static readonly EffectType[] Kinds =
    [
        EffectType.Static, EffectType.Move, EffectType.Wipe, EffectType.Blind, EffectType.Curtain,
        EffectType.Zoom, EffectType.Rotate, EffectType.BgFlash, EffectType.TextFlash, EffectType.Effect3D,
    ];

    [Fact]
    public void EveryEffectChoice_DecodesBackToItsKindAndDirection()
    {
        Assert.Equal(Kinds.Length, EditorData.EffectTypes.Length);
        for (int e = 0; e < Kinds.Length; e++)
        {
            var dirs = EditorData.GetDirectionsForEffect(e);
            for (int d = 0; d < dirs.Length; d++)
                Assert.Equal((Kinds[e], d, 0), EffectDecoder.DecodeHexByte(EditorData.EffectToHexByte(e, d)));
            // A direction one past the last valid index encodes to 0 rather than spilling into
            // another effect.
            Assert.Equal(0, EditorData.EffectToHexByte(e, dirs.Length));
        }
        // Effect 8 (TextFlash) with direction 5 gives 55, the byte TextAndCodeTests decodes back
        // to TextFlash, 5.
        Assert.Equal(55, EditorData.EffectToHexByte(8, 5));
        Assert.Equal(0, EditorData.EffectToHexByte(10, 0));
        Assert.Single(EditorData.GetDirectionsForEffect(-1));
    }

    [Fact]
    public void Tables_AgreeWithTheBoardRenderer()
    {
        foreach (var f in EditorData.Fonts) Assert.Equal(f.Height, FontSizeCodeHelper.ToPixels(f.OpCode));
        Assert.Equal(16, EditorData.Fonts[2].Height);

        foreach (var o in EditorData.HoldTimeOptions)
        {
            // A label ends in a one-character unit, or in the two-character 시간; the number is the
            // text before it and the last character picks the multiplier.
            var (num, unit) = (o.Label[..^(o.Label.EndsWith("시간") ? 2 : 1)], o.Label[^1]);
            double seconds = double.Parse(num, CultureInfo.InvariantCulture) * unit switch { '분' => 60, '간' => 3600, _ => 1 };
            Assert.Equal(seconds * 1000, BcdDecoder.HoldTimeToMilliseconds((byte)o.ProtocolValue));
        }
        Assert.Equal(4, EditorData.HoldTimeOptions[2].ProtocolValue);
        Assert.Equal(30, EditorData.SpeedOptions[6].ProtocolValue);

        for (int i = 0; i < EditorData.Colors.Length; i++)
        {
            // The leading character of HexRgb is dropped before parsing. The swatch packed to
            // RGB332 must equal the palette byte at the same index.
            var rgb = Convert.FromHexString(EditorData.Colors[i].HexRgb[1..]);
            Assert.Equal(LedPalette.ToRgb332(i), RgbConverter.PackRgb332(rgb[0], rgb[1], rgb[2]));
        }
    }
}
