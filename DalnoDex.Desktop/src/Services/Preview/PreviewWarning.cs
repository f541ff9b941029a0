namespace DalnoDex.Desktop.Services.Preview;

/// <summary>설비3 미리보기 경고 모델</summary>
public readonly record struct PreviewWarning(
    PreviewWarningKind Kind,
    string Message);
