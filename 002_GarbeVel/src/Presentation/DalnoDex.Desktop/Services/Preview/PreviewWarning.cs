namespace DalnoDex.Desktop.Services.Preview;

/// <summary>설비3 미리보기 경고 모델</summary>
public readonly record struct PreviewWarning(
    PreviewWarningKind Kind,
    string Message);

public enum PreviewWarningKind
{
    AsciiParseError,
    AsciiWrapperMalformed,
    AsciiPartialAttributes,
    HexBuildError,
    MsgTypeLossy,

    /// <summary>/I## 정보문구 코드 — 미리보기 렌더 생략</summary>
    AsciiInfoCodeSkipped
}
