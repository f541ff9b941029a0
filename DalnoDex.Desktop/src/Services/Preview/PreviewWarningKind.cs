namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// 경고 분류 — UI/테스트가 분기 가능하도록 명시적 Kind.
/// 자유 Message 문자열은 로그/투명성에 사용, Kind는 프로그램 분기에 사용.
/// </summary>
public enum PreviewWarningKind
{
    /// <summary>[H####]…[E/r####] 래퍼가 malformed (닫힘 누락 등) — 원본 그대로 HexGrid 폴백.</summary>
    AsciiWrapperMalformed,

    /// <summary>AsciiPacketCodec.TryParse 실패 (길이 30/32 외, ESC 위치 오류 등).</summary>
    AsciiParseError,

    /// <summary>
    /// 페이로드에 메모리 속성(G/O/Y/F/M/Z/X)이 섞인 비정형 메시지 — 검증된 속성 분류만 복원하고
    /// 모름 속성은 보이는 상태로 강제(펌웨어 "안 보임" 픽셀 버그 회피).
    /// </summary>
    AsciiPartialAttributes,

    /// <summary>
    /// 시각 프리뷰 한계 — 정보 글자(사람·노선·객실 코드 6종)는 점등 패턴이 없어
    /// 데이터/폰트 필드에서만 스킵. 텍스트 글자(HanWord/EngWord)는 펌웨어가 실제로 점등함.
    /// </summary>
    AsciiInfoCodeSkipped,

    /// <summary>
    /// 펌웨어 mixTextEntry detail 필드는 3비트(uint8_t detail : 3) —
    /// charColor/msgType 중 8번대 값(refresh/LED-effect에만 의미 있는 1000*)은 검증된
    /// 펌웨어 wire 인코딩으로 표현 불가. 비트 절단 + 경고. refresh/effect 활용은 일반
    /// DisplayMessageSpec 경로로만 가능.
    /// </summary>
    MsgTypeLossy,

    /// <summary>HexMessageBuilder.Build 실패.</summary>
    HexBuildError,

    /// <summary>폰트 그룹 인덱스가 FontGroupSet에 없음 (모든 글자 스킵 시에만 보고).</summary>
    FontNotLoaded,

    /// <summary>그룹 폰트 표준 높이 8 초과 (펌웨어 표시 한계).</summary>
    FontTooTall,

    /// <summary>HexTextEntry 이동값 |-63..63| 초과 — 펌웨어 6비트 이동 필드는 wire 인코딩
    /// 시 클램프되므로 프리뷰는 펌웨어/「다음 위치」 배지와 같은 값으로 평가.</summary>
    MoveOverflow,

    /// <summary>HoldTime x100ms &gt; 65500ms — 16비트 정수 한계로 floor 적용.</summary>
    HoldTimeCap,

    /// <summary>EffectOutSelect=1 ("한글자씩 지움") 옵션이 프리뷰에서 무시됨. Complete/Reverse만 지원.</summary>
    EffectOutClear,

    /// <summary>UnsupportedFontGroup/UnsupportedEffect — 보류.</summary>
    UnsupportedFontGroup,

    /// <summary>캔버스 가로/세로가 0 이하인 경우(Player/Renderer 계약 위반). 정상 입력 경로에서는 발생하지 않음 — 병리 경로 방어.</summary>
    InvalidCanvasSize,
}
