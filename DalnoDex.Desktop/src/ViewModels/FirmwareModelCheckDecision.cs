namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Proceed is 0, so a default decision lets the action go ahead unchecked.
/// </summary>
public enum FirmwareModelCheckDecision
{
    /// <summary>바로 진행.</summary>
    Proceed,
    /// <summary>첨부 모델과 다른 펌웨어 변종 — 확인 다이얼로그 후 진행 가능.</summary>
    ConfirmVariantSwitch,
    /// <summary>Unknown 또는 인식 불가 — 차단.</summary>
    Block
}
