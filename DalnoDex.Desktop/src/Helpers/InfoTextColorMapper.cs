namespace DalnoDex.Desktop.Helpers;

/// <summary>정보문구 색 콤보(빨강, 녹색, 파랑, 노랑, 자홍, 청록, 흰색, 검정) → EditorData 색 번호(0 검정 … 7 흰색). ASCII /C 색 코드도 같은 번호다.</summary>
public static class InfoTextColorMapper
{
    public static int ToEditorDataColorIndex(int colorIndex) => colorIndex switch
    {
        0 => 1, // 빨강
        1 => 2, // 녹색
        2 => 4, // 파랑
        3 => 3, // 노랑
        4 => 5, // 자홍
        5 => 6, // 청록
        6 => 7, // 흰색
        7 => 0, // 검정
        _ => 2,
    };
}
