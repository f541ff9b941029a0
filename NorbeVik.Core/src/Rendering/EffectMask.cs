/*
 * Computes, frame by frame, how a display effect alters what is drawn during entry or exit: an
 * offset, reveal rectangles, a stripe mask, a zoom scale and anchor, a flash attribute or a pixel
 * transform. Calculate and CalculateExit route each EffectType to a private calculator that
 * depends only on direction, speed, frame and canvas or text size. CalculateDuration and
 * CalculateExitDuration give the frame counts to step through. Both sides turn speed into pixels
 * per frame through PxPerFrame. Frames are 1-based, and IsImplemented reports which type and
 * direction pairs have an effect.
 */
using System;
using DibdProtocol.Model;

namespace NorbeVik.Core.Rendering;

/// <summary>
/// エフェクトのフレーム毎マスク / トランスフォーム計算結果
/// </summary>
public readonly record struct EffectMaskResult(
    int Dx,                        // 移動オフセットX
    int Dy,                        // 移動オフセットY
    Rect? Reveal1,                 // 表示矩形1
    Rect? Reveal2,                 // 表示矩形2 (カーテン center-split)
    StripeMask? Stripe,            // 縞マスク
    byte? FlashBg,                 // 背景フラッシュ属性
    byte? FlashFg,                 // テキストフラッシュ前景属性
    float Scale,                   // ズームスケール
    (int X, int Y) ScaleAnchor,    // ズーム拡大/縮小の中心
    TransformMask? Transform)      // ピクセル単位変換 (回転/3D/明るさ)
{
    /// <summary>
    /// Neutral result with no offset, no masks, no flash, scale 1 and no transform. Every
    /// calculator starts from it with a with-expression, so any field it does not set stays
    /// neutral.
    /// </summary>
    public static readonly EffectMaskResult Static = new(0, 0, null, null, null, null, null, 1.0f, (0, 0), null);
}

/// <summary>
/// エフェクトのピュア静的計算クラス。
/// EffectType + direction + speed + frame から、リビール矩形・
/// 移動オフセット・フラッシュ属性・スケール等を計算する。
/// UI 依存なし。Core テストから直接呼べる。
/// </summary>
public static class EffectMask
{
    public static EffectMaskResult Calculate(
        EffectType type, int dir, byte speed, int frame,
        int canvasW, int canvasH, int textW = 0, int textH = 0)
    {
        // Frame 0 or below means nothing has happened yet, so the content is drawn unaltered
        // whatever the effect type.
        if (frame <= 0) return EffectMaskResult.Static;

        // Types without a case fall back to the neutral result. Directions a calculator does not
        // handle also end up neutral or full-canvas inside that calculator.
        return type switch
        {
            EffectType.Static => CalculateStatic(dir, frame),
            EffectType.Move => CalculateMove(dir, speed, frame, canvasW, canvasH, textW, textH),
            EffectType.Wipe => CalculateWipe(dir, speed, frame, canvasW, canvasH),
            EffectType.Blind => CalculateBlind(dir, speed, frame),
            EffectType.Curtain => CalculateCurtain(dir, speed, frame, canvasW, canvasH),
            EffectType.Zoom => CalculateZoom(dir, frame, canvasW, canvasH),
            EffectType.Rotate => CalculateRotate(dir, frame),
            EffectType.Effect3D => CalculateEffect3D(dir, frame, canvasW, canvasH),
            EffectType.BgFlash => CalculateBgFlash(dir, frame),
            EffectType.TextFlash => CalculateTextFlash(dir, frame),
            _ => EffectMaskResult.Static,
        };
    }

    /// <summary>
    /// 退場フェーズのフレーム毎マスクを計算する。
    /// frame は 1 始まり。
    /// </summary>
    public static EffectMaskResult CalculateExit(
        EffectType type, int dir, byte speed, int frame,
        int canvasW, int canvasH, int textW = 0, int textH = 0)
    {
        // Static, Rotate and Effect3D have no exit case and give the neutral result for every exit
        // frame.
        if (frame <= 0) return EffectMaskResult.Static;

        // Curtain exit plays the entry curtain of the opposite direction backwards. For example,
        // W=64 and speed 0 give ppf 8 and an exit duration of 64/16+1=5, so exit frame 1 becomes
        // entry frame 3 of direction 1. Exit frame 4 becomes entry frame 0, which gives zero-width
        // rectangles.
        return type switch
        {
            EffectType.Move => CalculateMoveExit(dir, speed, frame, canvasW, canvasH, textW, textH),
            EffectType.Wipe => CalculateWipeExit(dir, speed, frame, canvasW, canvasH),
            EffectType.Curtain => CalculateCurtain(OppositeCurtain(dir), speed, CalculateExitDuration(type, dir, speed, canvasW, canvasH) - 1 - frame, canvasW, canvasH),
            EffectType.Blind => CalculateBlindExit(dir, speed, frame),
            EffectType.Zoom => CalculateZoomExit(dir, frame, canvasW, canvasH),
            EffectType.BgFlash => CalculateBgFlash(dir, frame),
            EffectType.TextFlash => CalculateTextFlash(dir, frame),
            _ => EffectMaskResult.Static,
        };
    }

    /// <summary>
    /// 入場エフェクトに必要なフレーム数を計算する。
    /// 0 = 入場不要 (静止, 未対応方向)
    /// </summary>
    public static int CalculateDuration(
        EffectType type, int dir, byte speed,
        int canvasW, int canvasH, int textWidth = 0, int textHeight = 0)
    {
        // Text width and height fall back to the canvas size when they are not given, so Move
        // durations still come out positive.
        int ppf = PxPerFrame(speed);
        int tw = textWidth > 0 ? textWidth : canvasW;
        int th = textHeight > 0 ? textHeight : canvasH;

        // Entry lengths are the distance divided by ppf, plus one. For example, Move dir 0 with
        // W=128 and speed 0 gives 128/8+1=17 frames, and frame 16 lands at dx=0. Curtain divides
        // by 2*ppf because both edges move. Static dir 1 and 2 take 11 frames for brightness
        // 0..10, and dir 3 and 4 take 40 frames of mirror toggling.
        return type switch
        {
            EffectType.Static when dir is 1 or 2 => 11,
            EffectType.Static when dir is 3 or 4 => 40,
            EffectType.Static => 0,

            EffectType.Move => dir switch
            {
                0 => canvasW / ppf + 1,
                1 => tw / ppf + 1,
                2 => canvasH / ppf + 1,
                3 => th / ppf + 1,
                _ => 0,
            },
            EffectType.Wipe => ((dir is 0 or 1) ? canvasW : canvasH) / ppf + 1,
            EffectType.Blind => 8 / ppf + 1,
            EffectType.Curtain => ((dir is 0 or 1) ? canvasW : canvasH) / (2 * ppf) + 1,
            EffectType.Zoom => 21,             // R1~R21 固定
            EffectType.Rotate => dir is >= 0 and <= 3 ? 12 : 0, // 12 段階
            EffectType.Effect3D => dir == 0 ? 12 : 0,           // 左右スキュー 12 段階
            EffectType.BgFlash => dir == 4 ? 90 : 80,
            EffectType.TextFlash => dir is 4 or 5 ? 90 : 80,

            _ => 0,
        };
    }

    /// <summary>
    /// 退場エフェクトの継続時間を計算する。
    /// </summary>
    public static int CalculateExitDuration(
        EffectType type, int dir, byte speed,
        int canvasW, int canvasH, int textWidth = 0, int textHeight = 0)
    {
        // Move exit swaps which distance applies: dir 0 and 2 leave by the text size, and dir 1
        // and 3 cross the whole canvas.
        int ppf = PxPerFrame(speed);
        int tw = textWidth > 0 ? textWidth : canvasW;
        int th = textHeight > 0 ? textHeight : canvasH;

        // The Curtain exit length uses the opposite direction, which stays on the same axis, so it
        // equals the entry length.
        return type switch
        {
            EffectType.Move => dir switch
            {
                0 => tw / ppf + 1,
                1 => canvasW / ppf + 1,
                2 => th / ppf + 1,
                3 => canvasH / ppf + 1,
                _ => 0,
            },
            EffectType.Wipe => CalculateDuration(EffectType.Wipe, dir, speed, canvasW, canvasH),
            EffectType.Curtain => CalculateDuration(EffectType.Curtain, OppositeCurtain(dir), speed, canvasW, canvasH),
            EffectType.Blind => 8 / ppf + 1,
            EffectType.Zoom => 21,
            EffectType.BgFlash => dir == 4 ? 90 : 80,
            EffectType.TextFlash => dir is 4 or 5 ? 90 : 80,

            _ => 0,
        };
    }

    /// <summary>
    /// 実装済みのエフェクト種別かどうか。
    /// 未実装の場合は即座に表示する。
    /// </summary>
    public static bool IsImplemented(EffectType type, int dir) => type switch
    {
        EffectType.Move => dir >= 0 && dir <= 3,        // 移動エフェクト
        EffectType.Wipe => dir >= 0 && dir <= 3,        // ワイプ
        EffectType.Blind => dir >= 0 && dir <= 3,       // ブラインド
        EffectType.Curtain => dir >= 0 && dir <= 3,     // カーテン
        EffectType.Zoom => dir >= 0 && dir <= 4,        // ズーム
        EffectType.Rotate => dir >= 0 && dir <= 3,      // 回転
        EffectType.Effect3D => dir == 0,                // 3D (スキュー)
        EffectType.BgFlash => dir >= 0 && dir <= 4,     // 背景フラッシュ
        EffectType.TextFlash => dir >= 0 && dir <= 5,   // テキストフラッシュ
        _ => false,
    };

    /// <summary>
    /// A higher speed value means fewer pixels per frame: speed 0 to 31 moves 8 px, speed 100 moves
    /// 5 px and speed 224 to 255 moves 1 px.
    /// </summary>
    private static int PxPerFrame(byte speed) => Math.Max(1, 8 - speed / 32);

    // カーテン centre-split: 向きの反転 (H: 0↔1, V: 2↔3)
    private static int OppositeCurtain(int d) => d switch
    {
        0 => 1,
        1 => 0,
        2 => 3,
        3 => 2,
        _ => d,
    };

    /// <summary>
    /// Dir 1 brightens from 1 up to 10 and then holds, and dir 2 dims from 9 down to 0. Dir 3 and 4
    /// show two plain frames and then two mirrored ones: frame 1 is plain, frames 2 and 3 are
    /// mirrored, frames 4 and 5 are plain.
    /// </summary>
    private static EffectMaskResult CalculateStatic(int dir, int frame) => dir switch
    {
        1 => EffectMaskResult.Static with { Transform = new BrightnessTransform(frame > 10 ? 10 : frame) },
        2 => EffectMaskResult.Static with { Transform = new BrightnessTransform(frame > 10 ? 0 : (10 - frame)) },
        3 => frame % 4 < 2 ? EffectMaskResult.Static : EffectMaskResult.Static with { Transform = new MirrorTransform(MirrorAxis.Horizontal) },
        4 => frame % 4 < 2 ? EffectMaskResult.Static : EffectMaskResult.Static with { Transform = new MirrorTransform(MirrorAxis.Vertical) },
        _ => EffectMaskResult.Static,
    };

    // dir 0/1: 左右回転、2/3: 傾き付き回転
    private static EffectMaskResult CalculateRotate(int dir, int frame)
    {
        // 0.5235988f = π/6
        var angle = 0.5235988f * frame;
        // Each frame adds π/6, so the 12 frames from CalculateDuration cover one full turn. Dir 2
        // and 3 also pass the angle with the opposite sign as the second argument and set the
        // flag.
        return dir switch
        {
            0 => EffectMaskResult.Static with { Transform = new RotateTransform(-angle, 0f, false) },
            1 => EffectMaskResult.Static with { Transform = new RotateTransform(angle, 0f, false) },
            2 => EffectMaskResult.Static with { Transform = new RotateTransform(-angle, angle, true) },
            3 => EffectMaskResult.Static with { Transform = new RotateTransform(angle, -angle, true) },
            _ => EffectMaskResult.Static,
        };
    }

    // 横方向の3D疑似計算 (dir 0)。
    // 上から下へ行ごとにオフセットが増えるよう、最終位置が左右傾きになる。
    private static EffectMaskResult CalculateEffect3D(int dir, int frame, int W, int H)
    {
        // Only dir 0 has a skew. Every other direction draws the content unchanged.
        if (dir != 0) return EffectMaskResult.Static;

        // 最終フレーム(12)で最大ズレ量 = W
        if (W <= 1) return EffectMaskResult.Static;
        // Multiplying before dividing keeps precision. For example, W=100 at frame 6 gives 50, and
        // frame 12 gives the full W.
        var maxOffset = frame * W / 12;

        // A new array of W entries is built on every call, one value per column.
        var columnRemap = new float[W];
        // Dividing by W-1 makes the last column exactly 1. The W<=1 guard above prevents a zero
        // divisor here.
        var divisor = W - 1.0f;
        for (int i = 0; i < W; i++)
        {
            var t = i / divisor;
            // Cosine easing from 0 to 1 across the columns: the first column is 0, the centre
            // column is 0.5 and the last column is 1.
            columnRemap[i] = 0.5f * (1f - MathF.Cos(t * MathF.PI));
        }

        return EffectMaskResult.Static with
        {
            Transform = new Skew3DTransform(maxOffset, columnRemap),
        };
    }

    private static EffectMaskResult CalculateMove(
        int dir, byte speed, int frame, int W, int H, int textW, int textH)
    {
        int ppf = PxPerFrame(speed);
        // Entry offsets move toward zero by ppf per frame. For example, dir 0 with W=128 and ppf 8
        // gives dx=120 at frame 1 and 0 at frame 16. The offset is not clamped, so frames past the
        // duration keep moving.
        var (dx, dy) = dir switch
        {
            0 => (W - ppf * frame, 0),
            1 => (-textW + ppf * frame, 0),
            2 => (0, H - ppf * frame),
            3 => (0, -textH + ppf * frame),
            _ => (0, 0),
        };

        return EffectMaskResult.Static with { Dx = dx, Dy = dy };
    }

    private static EffectMaskResult CalculateMoveExit(
        int dir, byte speed, int frame, int W, int H, int textW, int textH)
    {
        int ppf = PxPerFrame(speed);
        // Exit offsets grow away from zero with no clamp. Dir 0 moves left, dir 1 right, dir 2 up
        // and dir 3 down.
        var (dx, dy) = dir switch
        {
            0 => (-ppf * frame, 0),
            1 => (ppf * frame, 0),
            2 => (0, -ppf * frame),
            3 => (0, ppf * frame),
            _ => (0, 0),
        };

        return EffectMaskResult.Static with { Dx = dx, Dy = dy };
    }

    private static EffectMaskResult CalculateWipe(
        int dir, byte speed, int frame, int W, int H)
    {
        // The revealed length grows by ppf per frame and is capped at the full axis. For example,
        // speed 0 at frame 3 gives 24 px.
        var span = Math.Min(dir is 0 or 1 ? W : H, PxPerFrame(speed) * frame);
        // The reveal starts at the left (0), right (1), top (2) or bottom (3) edge. An unknown
        // direction shows the whole canvas.
        var reveal = dir switch
        {
            0 => new Rect(0, 0, span, H),
            1 => new Rect(W - span, 0, span, H),
            2 => new Rect(0, 0, W, span),
            3 => new Rect(0, H - span, W, span),
            _ => new Rect(0, 0, W, H),
        };

        return EffectMaskResult.Static with { Reveal1 = reveal };
    }

    private static EffectMaskResult CalculateWipeExit(
        int dir, byte speed, int frame, int W, int H)
    {
        var span = Math.Min(dir is 0 or 1 ? W : H, PxPerFrame(speed) * frame);
        // The hidden band starts at the same edge as the entry reveal. Dir 0 keeps x from span to
        // W, so the text vanishes from the left first.
        var reveal = dir switch
        {
            0 => new Rect(span, 0, W - span, H),
            1 => new Rect(0, 0, W - span, H),
            2 => new Rect(0, span, W, H - span),
            3 => new Rect(0, 0, W, H - span),
            _ => new Rect(0, 0, W, H),
        };

        return EffectMaskResult.Static with { Reveal1 = reveal };
    }

    // 縞の表示幅 = min(8, PPF * frame)
    private static EffectMaskResult CalculateBlind(int dir, byte speed, int frame)
    {
        // Each 8 px stripe period fills by ppf per frame. At speed 0 it is full at frame 1,
        // matching a duration of 8/8+1=2.
        var span = Math.Min(8, PxPerFrame(speed) * frame);
        var axis = dir is 0 or 1 ? StripeAxis.Horizontal : StripeAxis.Vertical;
        var inverted = dir is 1 or 3;

        return EffectMaskResult.Static with
        {
            Stripe = new StripeMask(axis, StepPx: 8, span, inverted),
        };
    }

    // 縞の表示幅 = max(0, 8 - PPF * frame)
    private static EffectMaskResult CalculateBlindExit(int dir, byte speed, int frame)
    {
        // Stripes shrink from 8 toward 0. For example, speed 160 gives ppf 3, so the span is 5,
        // then 2, then 0 over a duration of 8/3+1=3 frames.
        var span = Math.Max(0, 8 - PxPerFrame(speed) * frame);
        var axis = dir is 0 or 1 ? StripeAxis.Horizontal : StripeAxis.Vertical;
        var inverted = dir is 1 or 3;
        return EffectMaskResult.Static with
        {
            Stripe = new StripeMask(axis, StepPx: 8, span, inverted),
        };
    }

    private static EffectMaskResult CalculateCurtain(
        int dir, byte speed, int frame, int W, int H)
    {
        // Both halves move, so span grows by 2*ppf per frame. Dir 0 and 2 open a centred band. Dir
        // 1 and 3 keep two edge bands, the first taking the floor half and the second the
        // remainder, so an odd span of 5 splits as 2 and 3. For example, W=64 and span 48 give dir
        // 0 the band (8,0,48,H), and dir 1 the bands (0,0,24,H) and (40,0,24,H).
        var span = Math.Min(dir is 0 or 1 ? W : H, 2 * PxPerFrame(speed) * frame);
        return dir switch
        {
            0 => EffectMaskResult.Static with { Reveal1 = new Rect((W - span) / 2, 0, span, H) },
            1 => EffectMaskResult.Static with 
            { 
                Reveal1 = new Rect(0, 0, span / 2, H),
                Reveal2 = new Rect(W - span + span / 2, 0, span - span / 2, H),
            },
            2 => EffectMaskResult.Static with { Reveal1 = new Rect(0, (H - span) / 2, W, span) },
            3 => EffectMaskResult.Static with 
            { 
                Reveal1 = new Rect(0, 0, W, span / 2),
                Reveal2 = new Rect(0, H - span + span / 2, W, span - span / 2),
            },
            _ => EffectMaskResult.Static,
        };
    }

    // 入場はスケール frame/20 で 0 → 1 に拡大、退場は 1 → 0 に縮小する。
    private static EffectMaskResult CalculateZoom(int dir, int frame, int W, int H)
    {
        // Frame 10 gives 0.5, and frame 20 and later hold at 1.0. The 21-frame duration therefore
        // ends on full size.
        var scale = Math.Min(1.0f, frame / 20.0f);
        var anchor = ZoomAnchor(dir, W, H);

        return EffectMaskResult.Static with
        {
            Scale = scale,
            ScaleAnchor = anchor,
        };
    }

    private static EffectMaskResult CalculateZoomExit(int dir, int frame, int W, int H)
    {
        // Frame 10 gives 0.5, and frames 20 and 21 are clamped to 0.
        var scale = Math.Max(0.0f, 1.0f - frame / 20.0f);
        var anchor = ZoomAnchor(dir, W, H);

        return EffectMaskResult.Static with
        {
            Scale = scale,
            ScaleAnchor = anchor,
        };
    }

    /// <summary>
    /// Edge midpoints for dir 0 to 3 and the bottom-right corner for dir 4. Any other direction
    /// zooms about the centre.
    /// </summary>
    private static (int, int) ZoomAnchor(int dir, int W, int H) => dir switch
    {
        0 => (0, H / 2),
        1 => (W, H / 2),
        2 => (W / 2, 0),
        3 => (W / 2, H),
        4 => (W, H),  // 右下
        _ => (W / 2, H / 2),
    };

    /// <summary>
    /// Integer division makes ten-frame windows: frames 1–9, 20–29, 40–49 and so on flash, and
    /// frames 10–19 and 30–39 show the plain background.
    /// </summary>
    private static EffectMaskResult CalculateBgFlash(int dir, int frame)
    {
        // frame/10 が奇数の間は非活性
        if (frame / 10 % 2 != 0)
            return EffectMaskResult.Static;

        // Dir 4 steps the attribute every 30 frames: 1 through frame 29, 2 from frame 30 and 3
        // from frame 60. The off windows still apply. An unknown direction returns attribute 0 on
        // active frames.
        byte attr = dir switch
        {
            0 => 1,  // F_Blue
            1 => 2,  // F_Red
            2 => 3,  // F_Magenta
            3 => 7,  // F_White
            4 => (byte)(frame / 30 % 3 + 1),  // F_Random: F_Blue/F_Red/F_Magenta
            _ => 0,
        };

        return EffectMaskResult.Static with { FlashBg = attr };
    }

    /// <summary>
    /// Same ten-frame on/off windows and attribute table as the background flash, applied to the
    /// text foreground instead.
    /// </summary>
    private static EffectMaskResult CalculateTextFlash(int dir, int frame)
    {
        // タイポグラフィ Flash (dir 5) は常に活性。それ以外は
        // frame/10 が奇数の間は非活性
        if (frame / 10 % 2 != 0 && dir != 5)
            return EffectMaskResult.Static;

        byte attr = dir switch
        {
            0 => 1,  // F_Blue
            1 => 2,  // F_Red
            2 => 3,  // F_Magenta
            3 => 7,  // F_White
            4 => (byte)(frame / 30 % 3 + 1),  // F_Random: F_Blue/F_Red/F_Magenta
            5 => 0xFF,  // F_Typo: パレット 0xFF を使用
            _ => 0,
        };

        // Only the foreground attribute is set, so the background and geometry stay neutral.
        return EffectMaskResult.Static with { FlashFg = attr };
    }
}
