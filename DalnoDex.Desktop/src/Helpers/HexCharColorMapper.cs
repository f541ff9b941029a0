using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Helpers;

/// <summary>시뮬레이터 슬롯의 글자색 숫자열("1234567") → 글자별 색 번호. 시뮬레이터 전송과 같은 규칙(CharColorCodec).</summary>
public static class HexCharColorMapper
{
    /// <summary>글자별 색 번호. 숫자열이 한 가지 색뿐이면(또는 비었으면) 빈 배열 — 블록의 기본색 하나로 충분하다.</summary>
    public static int[] ToCharColors(string? hexTextColor, int length, int defaultColor) =>
        length > 0 && CharColorCodec.FromFgDigitString(new string(' ', length), hexTextColor) is { } cc ? cc.Colors.ToArray() : [];
}
