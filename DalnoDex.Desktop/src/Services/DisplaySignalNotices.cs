/*
 * Maps LED module signal names to fixed multi-line notice texts, so every screen that shows a
 * module can show the same explanation. ByName is a static table built once, when the class is
 * first used, and this class never changes it afterwards. For is the lookup helper over that table
 * and returns null for any name it does not hold, so callers must handle the missing case.
 * BelvarioHeader repeats, character for character, the first line that several of the notice texts
 * begin with.
 */
using System;
using System.Collections.Generic;

namespace DalnoDex.Desktop.Services;

/// <summary>모든 화면에서 같은 안내를 보여 주기 위한 단일 출처.</summary>
public static class DisplaySignalNotices
{
    /// <summary>
    /// A compile-time constant, so its value is copied into calling code when that code is built.
    /// It is not derived from the notice texts and nothing compares it with them, so an edit to
    /// either the constant or the marked first lines below must be made in both places, or matching
    /// on it will stop working.
    /// </summary>
    public const string BelvarioHeader = "[garviria 제품]";

    /// <summary>표시 이름을 키로 한 명세 안내. 없으면 null.</summary>
    public static string? For(string signalName) =>
        ByName.TryGetValue(signalName, out var notice) ? notice : null;

    /// <summary>
    /// The collection initializer calls Add for each entry, so a repeated key throws while the type
    /// initializes, and every later use of the class then fails with TypeInitializationException.
    /// StringComparer.Ordinal makes lookups exact and case-sensitive: "sm16380 128x64", or a key
    /// with an extra space, misses and For returns null, while a null name makes TryGetValue throw
    /// ArgumentNullException. Each value is a raw string literal that starts at column zero, so no
    /// indentation is removed, and the newline before the closing quotes is not part of the text,
    /// so no value ends with a line break.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ByName =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"32D-P16D1S11", """
[garviria 제품]
BELVARIO_P3_4R4C_32S_900cd

Full Color LED Module
P2.5-64*64-32S-V5
"""},
            {"16D-P16D1S10-1", """
1/16 Duty : 3Color LED Module
Vissem : VL096TR-16S,
VS128T110-0
"""},
            {"16D-P16D1S11", """
[garviria 제품]
BELVARIO_P3_2R6C_16S_2700cd
BELVARIO_P4_2R2C_16S_900cd
BELVARIO_P4_2R2C_16S_2200cd

1/16 Duty : Full Color LED Module
16 duty module in more than 2 rows,
HUB75: PH4-TCE,
PH3RGB1.1(64x32)-16S-S2020-DQ,
P7.62-16S-HX,Belvario P3(KSL-K3-D-16S),
P4-2121-32*32-V2
"""},
            {"16D-P16D1S21", """
[garviria 제품]
BELVARIO_P3_1R4C_16S_900cd

1/16 Duty : Full Color LED Module
16 duty module only in one row,
BELVARIO P3 64X16-1/16SCAN
"""},
            {"16D-P16D1S31", """
1/16 Duty : Full Color LED Module
16 duty module in more than 4 rows,
P3-1415-16S-64x64-S31
"""},
            {"16D-P16D1S41", """
1/16 Duty : Full Color LED Module
16 duty module in more than 4 rows,
GLSE P3-OUT-744H-2307-2A-842-A2-64x64-16S
"""},
            {"08D-P16D2S10-1^9", """
1/8 Duty : 3Color LED Module
Vissem: VL128TR-08S,
Vissem:VS192T110-8,
VL200T210-8, VS128T110-8,
"""},
            {"08D-P16D2S11-1^9", """
[garviria 제품]
BELVARIO_P6_1R2C_8S_900cd
BELVARIO_P6_1R2C_8S_6000cd (Color Order: GBR)

1/8 Duty : Full Color LED Module
VS128T110-8,VS096T110-8,
VS064T110-8,VS048T110-8,
HUB75:PH6-1/8-1.7,P6FH8-06,
PH7.62-8-V1.0,PH10-1/8,
PH4-1/8-1.4,2P1300A,
P6(3528)-8S-3216-A1
"""},
            {"08D-P16D2S21", """
1/8 Duty : Full Color LED Module
CM80-D8FN-A
(CORUN FullColor Lamp Type 1/8D)
"""},
            {"08D-P16D2S23-1^2", """
1/8 Duty : 3Color LED Module
Gapo, Seoul, Leddis, Adtronic,
Comtel
"""},
            {"08D-P16D2S31-9^1", """
1/8 Duty : Full Color LED Module
HUB75:P6(3528)-8S-3216-A1,
P6(3528)-8S-3216-A1
"""},
            {"08D-P16D2S81", """
1/8 Duty : Full Color LED Module
GP08D
"""},
            {"08D-P32D1S11", """
1/8 Duty : Full Color LED Module
KSL-32X64-8S-1921-V.1
"""},
            {"08D-P32D1S12", """
1/8 Duty : Full Color LED Module
HRL-P5-8S-LED2727-64X32-V3.1
"""},
            {"08D-P32D1S22-9<1", """
1/8 Duty : Full Color LED Module
HUB75: P8-3528-8S-V1
"""},
            {"08D-P32D1S31", """
[garviria 제품]
BELVARIO_P4_2R4C_8S_6000cd

1/8 Duty : Full Color LED Module
HUB75: P6-32X32-8S-V2.0,
PH7.62-32X16-A
"""},
            {"08D-P32D1S32", """
1/8 Duty : Full Color LED Module
S6(3535)-8S-3232-A6
"""},
            {"08D-P64D1S21", """
[garviria 제품]
BELVARIO_P6_2R2C_8S_6500cd (~2024.5, Color Order: BGR)

1/8 Duty : Full Color LED Module
HUB75:LR-P6-32X32-8S-V2.0,
P5-32x32-8S-A,
DH180721-P4-0018K-500(595IC),
L980 8S 2525-V3.1(595IC:
SP 구형 미세먼지 전광판)
"""},
            {"08D-P64D1S31", """
1/8 Duty : Full Color LED Module
HUB75:PH7.62-32*16-A
"""},
            {"08D-P64D1S41-11", """
1/8 Duty : Full Color LED Module
S6(3535)-8S-3232-A5
"""},
            {"08D-P64D1S61", """
[garviria 제품]
BELVARIO_P6_2R2C_8S_6500cd (2024.5~)
BELVARIO_P6_2R2C_8S_5500cd (2025.1~)

1/8 Duty : Full Color LED Module
128/P4/192 1/8D
"""},
            {"08D-P64D1S91-11", """
1/8 Duty : Full Color LED Module
P6(3535)32x32-8S-V1.6,
P6-32x32-8S-V2.0,
HLQ-T4C2020H84
"""},
            {"08D-P128D1S42", """
1/8 Duty : Full Color LED Module
P4(2121)-32x64-8s-15A
"""},
            {"08D-P128D1S51", """
1/8 Duty : Full Color LED Module
P4-64x32-2525-8S-JJ-V1.2
"""},
            {"04D-P16D4S11-1^5^9^13", """
1/4 Duty : Full Color LED Module
Gapo, Seoul
"""},
            {"04D-P16D4S21-1^5^9^13", """
1/4 Duty : 3Color LED Module
Leddis, Adtronic, Comtel
"""},
            {"04D-P32D2S11", """
1/4 Duty : Full Color LED Module
CM80-D4FN-A
(CORUN FullColor Lamp Type 1/4D)
"""},
            {"04D-P32D2S21", """
1/4 Duty : Full Color LED Module
HUB75: PH8-1/4-1.2,
L8-BKSL1709,
CM80-D43-200CN
"""},
            {"04D-P32D2S31-2<1^4<3", """
1/4 Duty : 3Color LED Module
Gapo, Seoul
"""},
            {"04D-P32D2S41", """
1/4 Duty : Full Color LED Module
HUB75: PH7.62-1/4-1.4
"""},
            {"04D-P32D2S51", """
[garviria 제품]
BELVARIO_P10_1R2C_4S_4500cd (~2024.5, Color Order: BGR)

1/4 Duty : Full Color LED Module
PH12-1/4-V1.3
"""},
            {"04D-P32D2S61", """
[garviria 제품]
BELVARIO_P8_1R2C_4S_6500cd
BELVARIO_P10_1R2C_4S_4500cd (2025.7~)
ECO_T10_1R2C_4S_8000cd
L800-32X16-4S-V3.0 (~2022, Scan: L800)

1/4 Duty : Full Color LED Module
HUB75: PH6-1/4-1.2,2PH15729R,
PH8-3535-4S-V1.0,
P8-32*16 REV1.6,4S-75-13A-W,
L800-32X16-4S-V3.0,
Leddis P8-32X16-4S
P10-3535-4S-SHL1.0
"""},
            {"04D-P32D2S71", """
[garviria 제품]
BELVARIO_P10_1R2C_4S_4500cd (2024.5~2025.7)

1/4 Duty : Full Color LED Module
P10-4S-3535-3216-V2.3
"""},
            {"04D-P64D1S11", """
1/4 Duty : Full Color LED Module
PH6-32x32-4SD27-V1
"""},
            {"04D-D2-SA1-A4E8A8E8A4", """
1/4 Duty : Full Color LED Module
P10-4S-3535-3216-JA1
"""},
            {"04D-D2-SA1-A4E8A8E8", """
1/4 Duty : Full Color LED Module
P8-3535-4S-V6.0,
P8-1_4_3535_PR4538_HSD_32x16_NRES
"""},
            {"02D-P64D2S21", """
1/2 Duty : Full Color LED Module
PH10-3535-S2-RGB-A1(Gapo 1/2D P10),
P10(3535)-16x32-2S-14A
"""},
            {"02D-P64D2S31", """
1/2 Duty : Full Color LED Module
PH12.5-16X16-2SD35
"""},
            {"02D-P64D2S41", """
1/2 Duty : Full Color LED Module
GMSFC2-200x200(가포2D)
"""},
            {"02D-P128D2S21", """
1/2 Duty : Full Color LED Module
HUB75:P10(3535)-16x32-2S-14A
"""},
            {"02D-P256D2S41", """
1/2 Duty : Full Color LED Module
P10_GAPO_NEW_2S
"""},
            {"01D-P64D4S21-4^8^12^16", """
Static : 3Color LED Module
Vissem VL240T110-1,
VL300T110-1, VL320T210-1
Static : Full Color LED Module
Vissem VL160F111-1,
VL200F111-1, VL300F111-1
"""},
            {"01D-P128D2S21", """
Static : Full Color LED Module
HUB75: OF16R3A2-1616-V1.0JC(75)
"""},
            {"01D-P128D2S31", """
Static : 3Color LED Module
LEDDIS HUB75
"""},
            {"SM16380 128x64", """
S-PWM 방식 모듈 (Driver IC: SM16380 A/SH)
128x64 Module — V4.1.5+, DB520·DB720 전용
전송 시 전광판이 스스로 재부팅한 뒤 적용됩니다
"""},
            {"P6 3535 32x16 8S", """
BCM 방식 모듈 (Driver IC: ICN2037BP)
32x16 (16x16 모듈 2개) — 1/8 duty, D2
색순서 C4 — 라벨로는 알 수 없고 실측으로만 갈립니다
"""},
            {"P3 2121 64x64 32S", """
BCM 방식 모듈 (Driver IC: ICN2037BP)
64x64 단일 모듈 — 1/32 duty, D1 + 세로 2모듈
색순서 C5 · 화면 설정은 w64 h128 (세로4 x duty32)
"""},
            {"P2.5 FM6124D 128x64 32S", """
BCM 방식 모듈 (Driver IC: FM6124DJ)
128x64 단일 모듈 — 1/32 duty, D1 + 세로 2모듈
화면 설정은 w128 h128 · 무점등이면 케이블부터 교체해 보십시오
"""},
            {"YS-P3 SM16208 64x64 16S", """
BCM 방식 모듈 (Driver IC: SM16208)
64x64 단일 모듈 — 1/16 duty, D1 + 세로 2모듈
색순서 C6 · 라벨의 192X192 는 mm 이고 픽셀은 64x64 입니다
"""},
            {"VS300F111-1 IT1504 16x16", """
S-PWM 방식 모듈 (Driver IC: IT1504)
16x16 static — 행 스캔이 없습니다 (차동 20핀)
DBA422 차동변환보드가 필요하고, 전송 시 전광판이 재부팅합니다
"""},
            {"FM6363C 128x64 32S", """
EPWM 방식 모듈 (Driver IC: FM6363C)
128x64 — 1/32 duty, D1 + 세로 2모듈
OE 핀이 없어 밝기가 GCLK 로 정해집니다 · 전송 시 전광판이 재부팅합니다
"""},
        };
}
