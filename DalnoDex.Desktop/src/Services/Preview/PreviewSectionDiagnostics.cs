namespace DalnoDex.Desktop.Services.Preview;

/// <summary>섹션 렌더 진단 스냅샷(읽기 전용) — 렌더 출력에 영향 없음.</summary>
public readonly record struct PreviewSectionDiagnostics(
    string Stage, int PhaseFrame, int AnchorIdx, int BlockCount,
    int? ScrollFrames, int? EntranceFrames, int? ExitFrames, int HoldFrames, int MsPerPx);
