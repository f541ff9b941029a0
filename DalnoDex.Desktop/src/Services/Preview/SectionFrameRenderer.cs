using System;
using System.Collections.Generic;
using System.Linq;
using NorbeVik.Core.Models;
using NorbeVik.Core.Rendering;
using DibdProtocol.Image;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// DISP_SECTION 멀티섹션을 풀 캔버스 1프레임으로 합성한다.
/// 섹션이 1개여도 동일 경로를 사용한다.
/// 증분 경로(baseCanvas)에서는 섹션 콘텐츠가 쓰지 않는 센티넬 색을 투명색으로 렌더하고,
/// 센티넬이 아닌 픽셀만 기존 캔버스 위에 기록한다.
/// </summary>
public static class SectionFrameRenderer
{
    /// <summary>
    /// <param name="sections">섹션 번호별 DISP_SECTION 명세 맵. 맵에 없는 영역은
    /// 배경(`baseCanvas` 또는 단일 섹션 기본 배경)으로 남는다.</param>
    /// <param name="canvasWidth">캔버스 폭.</param>
    /// <param name="canvasHeight">캔버스 높이.</param>
    /// <param name="renderers">그룹별 FNT 기반 래스터 렌더러.</param>
    /// <param name="baseCanvas">증분 경로의 직전 합성 캔버스(생략 시 전체 새로 합성).</param>
    /// </summary>
    public static byte[] Render(
        IReadOnlyDictionary<byte, DisplayMessageSpec> sections,
        int canvasWidth,
        int canvasHeight,
        FontGroupRenderers renderers,
        byte[]? baseCanvas = null)
    {
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return Array.Empty<byte>();

        var map = new byte[canvasWidth * canvasHeight];
        // The base canvas is used only when its length is exactly width*height. Any other length
        // silently falls back to a full rebuild. It is copied into `map`, and the array passed in
        // is not written.
        var incremental = baseCanvas is not null && baseCanvas.Length == map.Length;
        if (incremental)
        {
            Array.Copy(baseCanvas!, map, map.Length);
        }
        else
        {
            var first = sections.Values.FirstOrDefault();
            // 단일 섹션이면 그 섹션의 기본 배경색으로 전 캔버스를 채우고, 여러 섹션이면 0으로 채운다.
            var baseFill = sections.Count == 1 && first != null
                ? LedPalette.ToRgb332(first.Run.DefaultBg)
                : (byte)0;
            Array.Fill(map, baseFill);
        }

        // 섹션 합성은 결정적 순서(ascending section number)로 고정 — 겹침 시 재현 가능한 z-order.
        foreach (var kvp in sections.OrderBy(static p => p.Key))
        {
            var spec = kvp.Value;
            var renderer = SelectFntRenderer(renderers, spec.FontGroup);
            // A section whose font group has no renderer is skipped, leaving the background.
            if (renderer is null) continue;

            var (x, y, w, h) = BoardRenderer.GetTextArea(spec, canvasWidth, canvasHeight);
            if (w <= 0 || h <= 0) continue;

            var intended = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
            // The font is never taller than the area, e.g. 16px font in a 12px area -> 12.
            var targetH = h < intended ? h : intended;

            var bg = LedPalette.ToRgb332(spec.Run.DefaultBg);
            // 증분 경로에서는 섹션 콘텐츠가 쓰지 않는 센티넬 색을 투명색으로 사용한다.
            var transparent = incremental ? SelectTransparentSentinel(spec) : bg;
            byte[] buf;
            if (spec.Run.CharColors is { } cc)
            {
                var colors = new byte[cc.Colors.Length];
                for (var i = 0; i < colors.Length; i++)
                    colors[i] = LedPalette.ToRgb332(cc.Colors[i]);
                buf = renderer.RenderText(cc.Text, w, h, colors, transparent, targetH);
            }
            else
            {
                var fg = LedPalette.ToRgb332(spec.Run.DefaultFg);
                buf = renderer.RenderText(spec.Run.Text ?? string.Empty, w, h, fg, transparent, targetH);
            }

            if (incremental)
            {
                // 센티넬이 아닌 픽셀만 기록한다.
                for (var row = 0; row < h; row++)
                {
                    var srcRow = row * w;
                    // Assumes the text area lies inside the canvas and `buf` is w*h row-major.
                    // Otherwise the indexing here and in `BlockCopy` throws.
                    var dstRow = ((y + row) * canvasWidth) + x;
                    for (var col = 0; col < w; col++)
                    {
                        var v = buf[srcRow + col];
                        if (v != transparent) map[dstRow + col] = v;
                    }
                }
            }
            else
            {
                for (var row = 0; row < h; row++)
                    Buffer.BlockCopy(buf, row * w, map, ((y + row) * canvasWidth) + x, w);
            }
        }

        return map;
    }

    /// <summary>
    /// 증분 합성용 투명 센티넬: 섹션의 기본 전경색과 문자별 색을 모두 배제한 뒤,
    /// 기본 배경색이 비어 있으면 그것을, 아니면 쓰이지 않는 가장 작은 색을 고른다.
    /// </summary>
    internal static byte SelectTransparentSentinel(DisplayMessageSpec spec)
    {
        // 256 entries cover every RGB332 byte value.
        Span<bool> used = stackalloc bool[256];
        used[LedPalette.ToRgb332(spec.Run.DefaultFg)] = true;
        if (spec.Run.CharColors is { } cc)
            foreach (var c in cc.Colors)
                used[LedPalette.ToRgb332(c)] = true;
        var bg = LedPalette.ToRgb332(spec.Run.DefaultBg);
        // Choosing the background as sentinel means background-colored pixels are skipped, so the
        // previous canvas shows through the section's empty space.
        if (!used[bg]) return bg;
        for (var i = 0; i < 256; i++)
            if (!used[i]) return (byte)i;

        // In this case the sentinel equals a used color, so pixels of that color are also not
        // written.
        return bg; // 256색이 모두 쓰인 경우 기본 배경색으로 돌아간다.
    }

    public static FntRenderer? SelectFntRenderer(FontGroupRenderers r, FontGroup g) => g switch
    {
        FontGroup.Group0 => r.Group0,
        FontGroup.Group1 => r.Group1,
        FontGroup.Group2 => r.Group2,
        FontGroup.Group3 => r.Group3,
        _ => null,
    };
}
