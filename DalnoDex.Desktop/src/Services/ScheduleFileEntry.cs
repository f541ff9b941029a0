using DalnoDex.Desktop.Models;

namespace DalnoDex.Desktop.Services;

/// <summary>노드 파일 엔트리 — 텍스트 블록(EditorTextBlock)을 사용</summary>
public class ScheduleFileEntry
{
    public int Index { get; set; }
    public bool Enabled { get; set; }            // _Toggle
    public int Effect { get; set; }               // _EffectType
    public int EffectDirection { get; set; }       // _EffectDirect
    /// <summary>
    /// A fresh entry starts with speed 10, hold 4, font 3 and display control 99 rather than zero;
    /// entries built in code keep these unless they are overwritten.
    /// </summary>
    public int EffectSpeed { get; set; } = 10;     // _EffectSpeed
    public int HoldTime { get; set; } = 4;         // _HoldControl
    /// <summary>
    /// The empty-string default keeps a fresh entry's text non-null, while FileName and Blocks stay
    /// null until set.
    /// </summary>
    public string TextContent { get; set; } = "";    // _LTC_Out (시스템 문구)
    public int FontCode { get; set; } = 3;         // _vFontType
    public int CharCode { get; set; }              // _CharKind
    public int DisplayControl { get; set; } = 99;  // _DisplayControl_
    public int DisplayMethod { get; set; }         // _DisplayType
    public int XStart { get; set; }                // _SxStempo
    public int YStart { get; set; }                // _SyStempo
    public int XEnd { get; set; }                  // _ExStempo
    public int YEnd { get; set; }                  // _EyStempo
    public int BackgroundImage { get; set; }       // _BG_Name
    public int DisplayKind { get; set; }           // _DisplayKind
    public bool BlockAdd { get; set; }             // _BlockAdd
    public bool LeftDiv { get; set; }              // _LeftDiv
    public bool RightDiv { get; set; }             // _RightDiv
    public int ModulePosition { get; set; }        // _ModulePUT
    public int CodeKind { get; set; }              // _CodeKind
    public int SaveControl { get; set; }           // _SaveControl
    /// <summary>
    /// Starts as an empty array rather than null, so a fresh entry's Length can be read without a
    /// null check.
    /// </summary>
    public int[] Colors { get; set; } = [];        // _VColor 배열
    public string? FileName { get; set; }          // _fileName

    // 텍스트 블록
    public EditorTextBlock[]? Blocks { get; set; }  // _ltcss 배열
    public int DivisionKind { get; set; }           // _DivisionKind

    // 모양 파라미터
    public int MainExitEffect { get; set; } = -1;   // _MainEndType (없으면 -1)
    public int MainExitDirection { get; set; }      // _MainEndDirect
    public int SplitEnterEffect { get; set; }       // _SplitInType
    public int SplitEnterDirection { get; set; }    // _SplitInDirect
    public int SplitExitEffect { get; set; } = -1;  // _SplitOutType (없으면 -1)
    public int SplitExitDirection { get; set; }     // _SplitOutDirect

    // 비정형 모양 파라미터
    public int BFormKind { get; set; }              // _BFormKind
    /// <summary>
    /// Defaults to 3 while BFormKind starts at 0.
    /// </summary>
    public int BFormSize { get; set; } = 3;         // _BFormSize

    // 확장 블록 서브엔트리
    public int FileType { get; set; }               // DivisionFileType (0=Normal, 1=Info, 2=PageMarker)
    public int MarkerPageNumber { get; set; }       // 페이지 번호
}
