using NorbeVik.Core.Rendering;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>설비3 섹션 단위 프레임 결과 (로컬 영역 독점 쓰기)</summary>
public readonly record struct PreviewSectionFrame(
    byte[] LocalRgb332,
    int LocalWidth,
    int LocalHeight,
    int DstX,
    int DstY,
    RenderError Error,
    PreviewWarning? Warning);
