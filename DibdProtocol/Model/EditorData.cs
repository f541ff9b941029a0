namespace DibdProtocol.Model;

/// <summary>
/// Tables behind the editors and the schedule: colours, font sizes, speeds, hold times, and the effect list whose
/// (effect index, direction index) pairs become HEX effect codes (<see cref="EffectDecoder"/> reads them back).
/// </summary>
public static class EditorData
{
    /// <summary>The 16 text colours (palette codes 0..15), same values as the board renderer's palette; 7 = white, the default.</summary>
    public static ColorInfo[] Colors { get; } =
    [
        new("검정", "#000000"), new("빨강", "#FF0000"), new("초록", "#00FF00"), new("노랑", "#FFFF00"),
        new("파랑", "#0000FF"), new("자홍", "#FF00FF"), new("청록", "#00FFFF"), new("흰색", "#FFFFFF"),
        new("갈색", "#8B4513"), new("토마토", "#FF6347"), new("주황", "#FFA500"), new("금색", "#FFD700"),
        new("연두", "#ADFF2F"), new("보라", "#8A2BE2"), new("바이올렛", "#EE82EE"), new("진분홍", "#C71585"),
    ];

    /// <summary>
    /// Font sizes of the simulator's list (12, 14, 16, then 20..64 by 4); index 2 (16 px) is the default.
    /// Op codes follow the program's px → code rule (14 px → 1, else px/4 − 1), so <see cref="FontSizeCodeHelper.ToPixels"/> gives the height back.
    /// </summary>
    public static FontInfo[] Fonts { get; } =
        new[] { 12, 14, 16 }.Concat(Enumerable.Range(0, 12).Select(i => 20 + 4 * i))
            .Select(px => new FontInfo(px, (byte)(px == 14 ? 1 : px / 4 - 1)))
            .ToArray();

    /// <summary>HEX speeds: 0 (fast), 5..60 by 5, 80..200 by 20, 255 (slow). Index 6 (30) is the transfer default.</summary>
    public static ValueOption[] SpeedOptions { get; } =
        new[] { 0 }.Concat(Enumerable.Range(1, 12).Select(i => 5 * i)).Concat(Enumerable.Range(4, 7).Select(i => 20 * i)).Append(255)
            .Select(v => new ValueOption(v switch { 0 => "0(빠름)", 255 => "255(느림)", _ => v.ToString() }, v))
            .ToArray();

    /// <summary>Hold times and their HEX codes (byte 10); index 2 (2 s, code 4) is the transfer default.</summary>
    public static ValueOption[] HoldTimeOptions { get; } =
    [
        new("0초", 0), new("1초", 2), new("2초", 4), new("4초", 8), new("5초", 10),
        new("7.5초", 15), new("10초", 20), new("15초", 30), new("20초", 40), new("30초", 60),
        new("40초", 80), new("2분", 90), new("3분", 91), new("5분", 92), new("10분", 93),
        new("30분", 94), new("1시간", 95), new("3시간", 96), new("5시간", 97), new("9시간", 98),
    ];

    /// <summary>Effect names; index i is row i of <see cref="EffectDecoder"/>'s table.</summary>
    public static string[] EffectTypes { get; } = ["정지", "이동", "와이프", "블라인드", "커튼", "줌", "회전", "배경플래시", "텍스트플래시", "3D효과"];

    private static readonly string[] Flash = ["빨강", "초록", "노랑", "흰색", "전체순차"];
    private static readonly string[][] Directions =
    [
        ["방향없음", "밝아지며", "어두워지며", "좌우미러", "상하미러"],
        ["왼쪽", "오른쪽", "위", "아래"],
        ["왼쪽", "오른쪽", "위", "아래"],
        ["왼쪽", "오른쪽", "위", "아래"],
        ["수평열림", "수평닫힘", "수직열림", "수직닫힘"],
        ["왼쪽", "오른쪽", "위", "아래", "우하단"],
        ["반시계1", "시계1", "반시계2", "시계2"],
        Flash,
        [.. Flash, "전체동시"],
        ["왼쪽"],
    ];

    private const int TextFlashIndex = 8;
    private const byte TextFlashAllAtOnce = 55;

    /// <summary>Direction names of an effect. An index outside the list gives the single entry "방향없음" (callers clamp into the result).</summary>
    public static string[] GetDirectionsForEffect(int effectIndex) =>
        effectIndex >= 0 && effectIndex < Directions.Length ? Directions[effectIndex] : [Directions[0][0]];

    /// <summary>
    /// HEX effect code of (effect, direction): the effect's first code + direction; text flash "전체동시" is code 55.
    /// A pair outside the tables gives 0 (no effect) — callers replace 0 by their default.
    /// </summary>
    public static byte EffectToHexByte(int effectIndex, int directionIndex)
    {
        if (effectIndex < 0 || effectIndex >= EffectDecoder.Table.Length) return 0;
        var (first, _, count) = EffectDecoder.Table[effectIndex];
        if (directionIndex >= 0 && directionIndex < count) return (byte)(first + directionIndex);
        return effectIndex == TextFlashIndex && directionIndex == count ? TextFlashAllAtOnce : (byte)0;
    }
}
