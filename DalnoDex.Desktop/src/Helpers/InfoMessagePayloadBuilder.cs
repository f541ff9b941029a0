using DalnoDex.Desktop.ViewModels;
using DibdProtocol.Codec;

namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// 스케줄 전송의 0x96 정보문구 — 섹션 0~2를 정보문구 창의 HEX 한 섹션 형식으로 이어 붙인다(정함: 섹션당 56B =
/// 항목 4개 × 14B [글꼴, X, Y, 색, ASCII 코드 10B EUC-KR], 빈 섹션은 0으로 채움).
/// </summary>
public static class InfoMessagePayloadBuilder
{
    public const int Sections = 3, ItemsPerSection = 4, ItemSize = 14, SectionSize = ItemsPerSection * ItemSize;

    public static byte[] Build(Func<int, InfoTextSectionData> provider)
    {
        var payload = new byte[Sections * SectionSize];
        for (int s = 0; s < Sections; s++)
        {
            var data = provider(s);
            int item = 0;
            for (int c = 0; c < data.Codes.Length && item < ItemsPerSection; c++)
            {
                var text = InfoTextCodeTable.ProtocolText(data.Codes[c]);
                if (text.Length == 0) continue;
                int off = s * SectionSize + item * ItemSize;
                payload[off] = (byte)(data.Font + 1);                 // 창의 글꼴 콤보 번호 + 1
                payload[off + 1] = (byte)Math.Clamp(data.XStart, 0, 255);
                payload[off + 2] = (byte)Math.Clamp(data.YStart, 0, 255);
                payload[off + 3] = (byte)InfoTextColorMapper.ToEditorDataColorIndex(c < data.Colors.Length ? data.Colors[c] : 1);
                var bytes = EncodingConverter.EucKr.GetBytes(text);
                Array.Copy(bytes, 0, payload, off + 4, Math.Min(bytes.Length, ItemSize - 4));
                item++;
            }
        }
        return payload;
    }
}
