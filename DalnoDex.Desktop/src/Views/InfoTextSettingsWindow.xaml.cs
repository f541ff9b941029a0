/*
 * Edits up to four on-screen info-text sections, each with an X/Y start and end, a font size and
 * six code slots with a color each. It persists them as string properties on the shared
 * SettingsViewModel and sends them to a device in ASCII or binary form. On Loaded it builds arrays
 * over the named controls, fills the combo boxes with defaults and then overwrites them with
 * stored values, so those three steps must run in that order. Every action (clear, load defaults,
 * send, close) saves all fields first or after its changes, so the stored properties track the UI.
 * A code slot whose selected index is 0 counts as empty and is skipped when building what gets
 * sent.
 */
using System.Windows;
using System.Windows.Controls;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

public partial class InfoTextSettingsWindow : Window
{
    private readonly SettingsViewModel _settingsVm;

    /// <summary>
    /// A color's position in this list is the index that is saved and passed to
    /// InfoTextColorMapper, so reordering changes stored and sent colors. Position 1 is the default
    /// color and position 7 is used for unused slots in the defaults.
    /// </summary>
    private static readonly string[] ColorNames =
    [
        "빨강", "녹색", "파랑", "노랑", "자홍", "청록", "흰색", "검정"
    ];

    /// <summary>
    /// A code's position in this table is what gets saved and passed to
    /// InfoTextCodeTable.ProtocolText. Position 0 is treated as "no item" by the preview, send and
    /// build logic.
    /// </summary>
    private static (string Code, string Preview)[] CodeTableItems => InfoTextCodeTable.Items;

    /// <summary>
    /// The list position plus one is the font code sent to the device, which equals Index for every
    /// row. Position 2, "8x16 / 16x16", sends font code 3.
    /// </summary>
    private static readonly (byte Index, string Label)[] FontSizes =
    [
        (1, "7x14 / 14x14"),    (2, "6x12 / 12x12"),    (3, "8x16 / 16x16"),    (4, "10x20 / 20x20"),
        (5, "12x24 / 24x24"),   (6, "14x28 / 28x28"),   (7, "16x32 / 32x32"),   (8, "18x36 / 36x36"),
        (9, "20x40 / 40x40"),   (10, "22x44 / 44x44"),  (11, "24x48 / 48x48"),  (12, "26x52 / 52x52"),
        (13, "28x56 / 56x56"),  (14, "30x60 / 60x60"),  (15, "32x64 / 64x64")
    ];

    /// <summary>
    /// These counts drive every loop below and must match the array sizes built in
    /// InitControlArrays.
    /// </summary>
    private const int SectionCount = 4;
    private const int CodeCount = 6;

    // Indexed controls: [section 0-3][code 0-5]
    private TextBox[] _xStarts = Array.Empty<TextBox>();
    private TextBox[] _xEnds = Array.Empty<TextBox>();
    private TextBox[] _yStarts = Array.Empty<TextBox>();
    private TextBox[] _yEnds = Array.Empty<TextBox>();
    private ComboBox[] _fonts = Array.Empty<ComboBox>();
    private ComboBox[][] _codes = Array.Empty<ComboBox[]>();
    private ComboBox[][] _colors = Array.Empty<ComboBox[]>();
    private TextBlock[][] _previews = Array.Empty<TextBlock[]>();

    /// <summary>
    /// Only stores the view model here. The control arrays stay empty until the window's Loaded
    /// event runs OnWindowLoaded.
    /// </summary>
    public InfoTextSettingsWindow(SettingsViewModel settingsVm)
    {
        InitializeComponent();
        _settingsVm = settingsVm;
        Loaded += OnWindowLoaded;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        InitControlArrays();
        PopulateComboBoxes();
        LoadSettings();
    }

    private void InitControlArrays()
    {
        _xStarts = new[] { txtS1XStart, txtS2XStart, txtS3XStart, txtS4XStart };
        _xEnds = new[] { txtS1XEnd, txtS2XEnd, txtS3XEnd, txtS4XEnd };
        _yStarts = new[] { txtS1YStart, txtS2YStart, txtS3YStart, txtS4YStart };
        _yEnds = new[] { txtS1YEnd, txtS2YEnd, txtS3YEnd, txtS4YEnd };
        _fonts = new[] { cbS1Font, cbS2Font, cbS3Font, cbS4Font };

        _codes = new[]
        {
            new[] { cbS1Code1, cbS1Code2, cbS1Code3, cbS1Code4, cbS1Code5, cbS1Code6 },
            new[] { cbS2Code1, cbS2Code2, cbS2Code3, cbS2Code4, cbS2Code5, cbS2Code6 },
            new[] { cbS3Code1, cbS3Code2, cbS3Code3, cbS3Code4, cbS3Code5, cbS3Code6 },
            new[] { cbS4Code1, cbS4Code2, cbS4Code3, cbS4Code4, cbS4Code5, cbS4Code6 }
        };

        _colors = new[]
        {
            new[] { cbS1Color1, cbS1Color2, cbS1Color3, cbS1Color4, cbS1Color5, cbS1Color6 },
            new[] { cbS2Color1, cbS2Color2, cbS2Color3, cbS2Color4, cbS2Color5, cbS2Color6 },
            new[] { cbS3Color1, cbS3Color2, cbS3Color3, cbS3Color4, cbS3Color5, cbS3Color6 },
            new[] { cbS4Color1, cbS4Color2, cbS4Color3, cbS4Color4, cbS4Color5, cbS4Color6 }
        };

        _previews = new[]
        {
            new[] { lblS1Preview1, lblS1Preview2, lblS1Preview3, lblS1Preview4, lblS1Preview5, lblS1Preview6 },
            new[] { lblS2Preview1, lblS2Preview2, lblS2Preview3, lblS2Preview4, lblS2Preview5, lblS2Preview6 },
            new[] { lblS3Preview1, lblS3Preview2, lblS3Preview3, lblS3Preview4, lblS3Preview5, lblS3Preview6 },
            new[] { lblS4Preview1, lblS4Preview2, lblS4Preview3, lblS4Preview4, lblS4Preview5, lblS4Preview6 }
        };
    }

    /// <summary>
    /// Each font combo gets the 15 labels and starts at position 2. Each of the 24 code and color
    /// combos gets the full table and starts at code 0 (empty) and color 1. LoadSettings relies on
    /// these item counts to range-check stored indices.
    /// </summary>
    private void PopulateComboBoxes()
    {
        // Font size: populate all 4 font combos
        foreach (var cb in _fonts)
        {
            cb.Items.Clear();
            foreach (var (_, label) in FontSizes)
                cb.Items.Add(label);
            cb.SelectedIndex = 2; // 8x16
        }

        // Code + Color: populate all 24 combos
        for (int s = 0; s < SectionCount; s++)
        {
            for (int c = 0; c < CodeCount; c++)
            {
                // Code combo
                _codes[s][c].Items.Clear();
                foreach (var (code, _) in CodeTableItems)
                    _codes[s][c].Items.Add(code);
                _codes[s][c].SelectedIndex = 0;

                // Color combo
                _colors[s][c].Items.Clear();
                foreach (var name in ColorNames)
                    _colors[s][c].Items.Add(name);
                _colors[s][c].SelectedIndex = 1; // 녹색
            }
        }
    }

    /// <summary>
    /// Handles selection changes on a code combo. A negative index (nothing selected, e.g. after
    /// Items.Clear) is ignored.
    /// </summary>
    private void OnCodeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox cb || cb.SelectedIndex < 0) return;
        UpdatePreview(cb);
    }

    /// <summary>
    /// Finds the slot by reference comparison against every code combo. It updates only that slot's
    /// preview label and stops at the first match.
    /// </summary>
    private void UpdatePreview(ComboBox codeCombo)
    {
        // Find which preview to update
        for (int s = 0; s < SectionCount; s++)
        {
            for (int c = 0; c < CodeCount; c++)
            {
                if (_codes[s][c] == codeCombo)
                {
                    int idx = codeCombo.SelectedIndex;
                    _previews[s][c].Text = idx >= 0 && idx < CodeTableItems.Length
                        ? CodeTableItems[idx].Preview
                        : "";
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Recomputes all 24 preview labels from the current code selections. It is used after bulk
    /// changes rather than relying on one selection event per combo.
    /// </summary>
    private void UpdateAllPreviews()
    {
        for (int s = 0; s < SectionCount; s++)
        {
            for (int c = 0; c < CodeCount; c++)
            {
                int idx = _codes[s][c].SelectedIndex;
                _previews[s][c].Text = idx >= 0 && idx < CodeTableItems.Length
                    ? CodeTableItems[idx].Preview
                    : "";
            }
        }
    }

    /// <summary>
    /// Keys take the form "InfoText_S1_XStart" or "InfoText_S3_Code2". Coordinates are stored as
    /// typed text, while the font, code and color are stored as list positions converted to
    /// strings.
    /// </summary>
    private void SaveSettings()
    {
        for (int s = 0; s < SectionCount; s++)
        {
            string prefix = $"InfoText_S{s + 1}";
            _settingsVm.SetInfoTextProperty(prefix + "_XStart", _xStarts[s].Text);
            _settingsVm.SetInfoTextProperty(prefix + "_XEnd", _xEnds[s].Text);
            _settingsVm.SetInfoTextProperty(prefix + "_YStart", _yStarts[s].Text);
            _settingsVm.SetInfoTextProperty(prefix + "_YEnd", _yEnds[s].Text);
            _settingsVm.SetInfoTextProperty(prefix + "_Font", _fonts[s].SelectedIndex.ToString());

            for (int c = 0; c < CodeCount; c++)
            {
                _settingsVm.SetInfoTextProperty($"{prefix}_Code{c + 1}", _codes[s][c].SelectedIndex.ToString());
                _settingsVm.SetInfoTextProperty($"{prefix}_Color{c + 1}", _colors[s][c].SelectedIndex.ToString());
            }
        }
    }

    /// <summary>
    /// A missing or unparsable value falls back to the same defaults PopulateComboBoxes uses. An
    /// index outside the combo's item range leaves the combo at its populated default instead of
    /// throwing.
    /// </summary>
    private void LoadSettings()
    {
        for (int s = 0; s < SectionCount; s++)
        {
            string prefix = $"InfoText_S{s + 1}";
            _xStarts[s].Text = _settingsVm.GetInfoTextProperty(prefix + "_XStart", "0");
            _xEnds[s].Text = _settingsVm.GetInfoTextProperty(prefix + "_XEnd", "0");
            _yStarts[s].Text = _settingsVm.GetInfoTextProperty(prefix + "_YStart", "0");
            _yEnds[s].Text = _settingsVm.GetInfoTextProperty(prefix + "_YEnd", "0");

            int fontIdx = int.TryParse(_settingsVm.GetInfoTextProperty(prefix + "_Font", "2"), out var fi) ? fi : 2;
            if (fontIdx >= 0 && fontIdx < _fonts[s].Items.Count)
                _fonts[s].SelectedIndex = fontIdx;

            for (int c = 0; c < CodeCount; c++)
            {
                int codeIdx = int.TryParse(_settingsVm.GetInfoTextProperty($"{prefix}_Code{c + 1}", "0"), out var ci) ? ci : 0;
                if (codeIdx >= 0 && codeIdx < _codes[s][c].Items.Count)
                    _codes[s][c].SelectedIndex = codeIdx;

                int colorIdx = int.TryParse(_settingsVm.GetInfoTextProperty($"{prefix}_Color{c + 1}", "1"), out var cli) ? cli : 1;
                if (colorIdx >= 0 && colorIdx < _colors[s][c].Items.Count)
                    _colors[s][c].SelectedIndex = colorIdx;
            }
        }

        UpdateAllPreviews();
    }

    /// <summary>
    /// Resets every section to zero coordinates, font position 2, empty codes and color 1. It then
    /// saves at once, so the reset persists even if the window is closed without sending.
    /// </summary>
    private void OnClear(object sender, RoutedEventArgs e)
    {
        for (int s = 0; s < SectionCount; s++)
        {
            _xStarts[s].Text = "0";
            _xEnds[s].Text = "0";
            _yStarts[s].Text = "0";
            _yEnds[s].Text = "0";
            _fonts[s].SelectedIndex = 2;

            for (int c = 0; c < CodeCount; c++)
            {
                _codes[s][c].SelectedIndex = 0;
                _colors[s][c].SelectedIndex = 1; // 녹색
            }
        }

        UpdateAllPreviews();
        SaveSettings();
        DialogService.Instance.ShowToast("정보문구 초기화 완료", ToastType.Info);
    }

    /// <summary>
    /// Section 1 shows the date and weekday and section 2 the AM/PM marker and hours:minutes.
    /// Section 3 shows seconds at X 72 on the second row, and section 4 is left empty so OnSend
    /// skips it. The result is saved immediately.
    /// </summary>
    private void OnLoadDefault(object sender, RoutedEventArgs e)
    {
        // S1: YYYY-MM-DD + weekday
        _xStarts[0].Text = "0"; _xEnds[0].Text = "0"; _yStarts[0].Text = "0"; _yEnds[0].Text = "16";
        _fonts[0].SelectedIndex = 2; // 8x16
        SetCodeAndColor(0, 0, "YYYY",    "녹색");
        SetCodeAndColor(0, 1, "'-'",     "녹색");
        SetCodeAndColor(0, 2, "MM",      "녹색");
        SetCodeAndColor(0, 3, "'-'",     "녹색");
        SetCodeAndColor(0, 4, "DD",      "녹색");
        SetCodeAndColor(0, 5, "일~토",   "녹색");

        // S2: AM/PM + 24H HH:NN
        _xStarts[1].Text = "0"; _xEnds[1].Text = "0"; _yStarts[1].Text = "16"; _yEnds[1].Text = "0";
        _fonts[1].SelectedIndex = 2;
        SetCodeAndColor(1, 0, "AM/PM",    "노랑");
        SetCodeAndColor(1, 1, "' ' Space","노랑");
        SetCodeAndColor(1, 2, "24H-HH",   "노랑");
        SetCodeAndColor(1, 3, "':' On",   "노랑");
        SetCodeAndColor(1, 4, "NN",       "노랑");
        // Code 0 marks this slot empty, so it is skipped when sending whatever its color.
        _codes[1][5].SelectedIndex = 0;
        _colors[1][5].SelectedIndex = 7; // 검정

        // S3: SS
        _xStarts[2].Text = "72"; _xEnds[2].Text = "0"; _yStarts[2].Text = "16"; _yEnds[2].Text = "0";
        _fonts[2].SelectedIndex = 2;
        SetCodeAndColor(2, 0, "SS", "노랑");
        for (int c = 1; c < CodeCount; c++) { _codes[2][c].SelectedIndex = 0; _colors[2][c].SelectedIndex = 7; }

        // S4: clear
        _xStarts[3].Text = "0"; _xEnds[3].Text = "0"; _yStarts[3].Text = "0"; _yEnds[3].Text = "0";
        _fonts[3].SelectedIndex = 2;
        for (int c = 0; c < CodeCount; c++) { _codes[3][c].SelectedIndex = 0; _colors[3][c].SelectedIndex = 1; }

        UpdateAllPreviews();
        SaveSettings();
        DialogService.Instance.ShowToast("초기값 로드 완료", ToastType.Info);
    }

    /// <summary>
    /// Looks up entries by exact string match. If a name is not in the table or color list, that
    /// combo keeps its previous selection.
    /// </summary>
    private void SetCodeAndColor(int section, int codeIdx, string codeName, string colorName)
    {
        // Find code index
        for (int i = 0; i < CodeTableItems.Length; i++)
        {
            if (CodeTableItems[i].Code == codeName)
            {
                _codes[section][codeIdx].SelectedIndex = i;
                break;
            }
        }

        // Find color index
        for (int i = 0; i < ColorNames.Length; i++)
        {
            if (ColorNames[i] == colorName)
            {
                _colors[section][codeIdx].SelectedIndex = i;
                break;
            }
        }
    }

    /// <summary>
    /// Saves first, then sends each section that has at least one non-empty code slot, awaiting one
    /// section at a time. IsAscii picks the ASCII command or the binary payload. A section whose
    /// built output is empty is neither counted nor sent. The toast reports failures if any
    /// occurred, otherwise the success count, otherwise that nothing was sent.
    /// </summary>
    private async void OnSend(object sender, RoutedEventArgs e)
    {
        SaveSettings();
        int sentOk = 0;
        int sentFail = 0;

        for (int s = 0; s < SectionCount; s++)
        {
            bool hasCode = false;
            for (int c = 0; c < CodeCount; c++)
            {
                if (_codes[s][c].SelectedIndex > 0) { hasCode = true; break; }
            }
            if (!hasCode) continue;

            if (_settingsVm.IsAscii)
            {
                var asciiText = BuildAsciiInfoText(s);
                if (!string.IsNullOrEmpty(asciiText))
                {
                    if (await _settingsVm.SendInfoTextAsciiAsync(s, asciiText))
                        sentOk++;
                    else
                        sentFail++;
                }
            }
            else
            {
                var payload = BuildHexInfoPayload(s);
                if (payload.Length > 0)
                {
                    if (await _settingsVm.SendInfoTextHexAsync(payload))
                        sentOk++;
                    else
                        sentFail++;
                }
            }
        }

        if (sentFail > 0)
            DialogService.Instance.ShowToast($"정보문구 전송: 성공 {sentOk}개 · 실패 {sentFail}개", ToastType.Warning);
        else if (sentOk > 0)
            DialogService.Instance.ShowToast($"정보문구 {sentOk}개 섹션 전송 완료", ToastType.Success);
        else
            DialogService.Instance.ShowToast("전송할 섹션이 없습니다", ToastType.Info);
    }

    // ── ASCII info text protocol ──
    private string BuildAsciiInfoText(int section)
    {
        // Coordinates go out in 4-pixel units. For the default section 3, "72" becomes 18 and "16"
        // becomes 4, giving "/P0002/X1800/Y0400/F0003".
        int xStart = ParsePixelTo4PxUnit(_xStarts[section].Text);
        int xEnd = ParsePixelTo4PxUnit(_xEnds[section].Text);
        int yStart = ParsePixelTo4PxUnit(_yStarts[section].Text);
        int yEnd = ParsePixelTo4PxUnit(_yEnds[section].Text);
        int fontCode = _fonts[section].SelectedIndex + 1;

        var sb = new System.Text.StringBuilder();
        sb.Append($"/P00{section:D2}");
        sb.Append($"/X{xStart:D2}{xEnd:D2}");
        sb.Append($"/Y{yStart:D2}{yEnd:D2}");
        sb.Append($"/F00{fontCode:D2}");

        for (int c = 0; c < CodeCount; c++)
        {
            int codeIdx = _codes[section][c].SelectedIndex;
            // Empty slots add nothing. Each remaining slot adds "/C" with the mapped color number
            // followed by that code's protocol text.
            if (codeIdx <= 0) continue;

            int colorIdx = _colors[section][c].SelectedIndex;
            sb.Append($"/C{MapColorToAsciiCode(colorIdx)}");
            string itemText = InfoTextCodeTable.ProtocolText(codeIdx);
            if (!string.IsNullOrEmpty(itemText))
                sb.Append(itemText);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Unparsable text becomes 0. Integer division truncates and the result is clamped to 0–99 so
    /// it fits the two-digit fields, e.g. "401" gives 100 and is clamped to 99, and "-5" gives -1
    /// and is clamped to 0.
    /// </summary>
    private static int ParsePixelTo4PxUnit(string text)
    {
        if (!int.TryParse(text, out var px)) return 0;
        return Math.Clamp(px / 4, 0, 99);
    }

    private static int MapColorToAsciiCode(int colorIndex) => InfoTextColorMapper.ToEditorDataColorIndex(colorIndex);

    // ── Hex info text payload ──
    private byte[] BuildHexInfoPayload(int section)
    {
        // The payload is a fixed-size block of ItemSize-byte records. Only the start X/Y are used,
        // as raw pixels, and every record in a section shares the same font and position.
        var payload = new byte[InfoMessagePayloadBuilder.SectionSize];
        byte fontCode = (byte)(_fonts[section].SelectedIndex + 1);
        byte xPos = ParsePixelToByte(_xStarts[section].Text);
        byte yPos = ParsePixelToByte(_yStarts[section].Text);
        var korean = System.Text.Encoding.GetEncoding("EUC-KR");

        int itemIdx = 0;
        // Filled records are packed: empty slots don't use a record. For example, if only slots 1
        // and 3 have codes, they go to records 0 and 1. Filling stops once ItemsPerSection records
        // are written.
        for (int c = 0; c < CodeCount && itemIdx < InfoMessagePayloadBuilder.ItemsPerSection; c++)
        {
            int codeIdx = _codes[section][c].SelectedIndex;
            if (codeIdx <= 0) continue;

            // Bytes 0–3 of a record are font, X, Y and color. The code's protocol text starts at
            // byte 4, is encoded as EUC-KR and cut to at most 10 bytes. Unused bytes stay zero.
            int offset = itemIdx * InfoMessagePayloadBuilder.ItemSize;
            payload[offset] = fontCode;
            payload[offset + 1] = xPos;
            payload[offset + 2] = yPos;
            payload[offset + 3] = MapColorToHexCode(_colors[section][c].SelectedIndex);

            string itemText = InfoTextCodeTable.ProtocolText(codeIdx);
            if (!string.IsNullOrEmpty(itemText))
            {
                byte[] textBytes = korean.GetBytes(itemText);
                int copyLen = Math.Min(textBytes.Length, 10);
                Array.Copy(textBytes, 0, payload, offset + 4, copyLen);
            }

            itemIdx++;
        }

        // An empty array signals "nothing to send", which OnSend checks to skip the section.
        return itemIdx > 0 ? payload : Array.Empty<byte>();
    }

    /// <summary>
    /// Unlike the ASCII path, this keeps pixel units and clamps to a single byte. Unparsable text
    /// becomes 0 and "300" becomes 255.
    /// </summary>
    private static byte ParsePixelToByte(string text)
    {
        if (!int.TryParse(text, out var px)) return 0;
        return (byte)Math.Clamp(px, 0, 255);
    }

    private static byte MapColorToHexCode(int colorIndex)
    {
        return (byte)InfoTextColorMapper.ToEditorDataColorIndex(colorIndex);
    }

    /// <summary>
    /// Saves before closing, so edits persist even when nothing was sent.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e)
    {
        SaveSettings();
        Close();
    }
}
