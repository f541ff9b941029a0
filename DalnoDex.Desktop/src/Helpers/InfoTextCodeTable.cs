namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// 정보문구 코드 목록(정보문구 창의 코드 콤보 순서). 0번 = 없음. Preview = 화면에 보일 글의 보기,
/// <see cref="ProtocolText"/> = 보드가 받는 ASCII 코드(정보문구 창의 ASCII 전송과 같은 값).
/// </summary>
public static class InfoTextCodeTable
{
    private static readonly (string Code, string Preview, string Protocol)[] Table =
    [
        ("없음", "", ""),
        ("YYYY", "2025", "20/i17"), ("YY", "25", "/i17"), ("MM", "03", "/i18"), ("M", "3", "/i02"), ("JAN~DEC", "MAR", "/i28"),
        ("DD", "07", "/i19"), ("D", "7", "/i03"),
        ("24H-HH", "09", "/i20"), ("24H-H", "9", "/i04"), ("12H-HH", "09", "/i21"), ("12H-H", "9", "/i05"),
        ("NN", "05", "/i22"), ("N", "5", "/i06"), ("SS", "08", "/i23"), ("S", "8", "/i07"),
        ("전/후", "전", "/i25"), ("일~토", "금", "/i26"), ("(일)~(토)", "(금)", "(/i26)"), ("SUN~SAT", "FRI", "/i27"),
        ("D-Day", "D-12", "/i29"),
        ("'C-SXX", "+21", "/i34"), ("'C-SXX.X", "+21.5", "/i35"), ("%-XX", "45", "/i36"), ("%-XX.X", "45.5", "/i37"),
        ("'F-SXXX", "+070", "/i42"), ("'F-SXXX.X", "+070.7", "/i43"),
        ("PM10수치", "30", "/i48"), ("PM10문구", "좋음", "/i49"), ("PM10ICON", "●", "/i50"),
        ("PM2.5수치", "15", "/i51"), ("PM2.5문구", "좋음", "/i52"), ("PM2.5ICON", "●", "/i53"), ("PM단위", "㎍/㎥", "/i54"),
        ("년", "년", "/i10"), ("월", "월", "/i11"), ("일", "일", "/i12"), ("시", "시", "/i13"), ("분", "분", "/i14"), ("초", "초", "/i15"),
        ("'-'", "-", "/i45"), ("/", "/", "/i41"), ("':' On", ":", ":"), ("':' Blink", ":", "/i31"), ("' ' Space", " ", "/i32"),
        ("요일", "요일", "/i33"), ("'C-1Byte", "C", "/i09"), ("'C-2Byte", "℃", "/i38"), ("%", "%", "/i39"), ("'F", "F", "/i44"),
        ("AM/PM", "AM", "/i24"), ("am/pm", "am", "/i40"), ("오전/오후", "오전", "/i30/i25"),
    ];

    public static (string Code, string Preview)[] Items { get; } = Table.Select(t => (t.Code, t.Preview)).ToArray();

    /// <summary>코드 번호의 ASCII 코드(없음·범위 밖이면 빈 글).</summary>
    public static string ProtocolText(int code) => code > 0 && code < Table.Length ? Table[code].Protocol : "";
}
