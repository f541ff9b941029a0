/*
 * Backs the advanced brightness popup, which offers three modes: manual, four time slots, or the
 * light sensor. The constructor fills the controls from the saved settings. Radio buttons switch
 * which panel is visible, and spinner buttons step the text box values. Apply reads the controls
 * into a fixed 13-byte payload, sends it, and then writes the same control values back to
 * settings. A separate button reads the sensor and shows its status text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using static DalnoDex.Desktop.Services.SettingService;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// 밝기 고급 팝업
/// 3가지 제어 방식: 수동(0~100), 시간대(4구간), 조도센서(CdS)
/// </summary>
public partial class BrightnessAdvancedWindow : Window
{
    private readonly MessageService _messageService;
    private readonly SettingService _settingService;
    private readonly LogService _logService;
    /// <summary>
    /// Stays false while the constructor fills the controls, so the TextChanged events raised by
    /// that filling are ignored.
    /// </summary>
    private bool _loaded;

    public BrightnessAdvancedWindow(MessageService messageService, SettingService settingService, LogService logService)
    {
        InitializeComponent();
        _messageService = messageService;
        _settingService = settingService;
        _logService = logService;

        // LoadSettings sets the radio buttons and text boxes, which fires the change handlers; the
        // end labels are then computed once, and only after that is _loaded set.
        LoadSettings();
        UpdateTimeEndLabels();
        _loaded = true;
    }

    #region 라디오 전환

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still building the tree, before the
        // panel fields are set.
        if (pnlManual == null) return;
        pnlManual.Visibility = rbManual.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        pnlTime.Visibility = rbTime.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        pnlCds.Visibility = rbCds.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    #endregion

    #region 종료시간 자동 계산

    private void OnTimeTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded) return;
        UpdateTimeEndLabels();
    }

    /// <summary>
    /// Each slot ends where the next one starts, and slot 4 wraps to slot 1's start, so with starts
    /// 6, 10, 18, 22 the end labels read 10, 18, 22, 6.
    /// </summary>
    private void UpdateTimeEndLabels()
    {
        if (txtTimeEnd1 == null) return;
        // 구간1 종료 = 구간2 시작
        txtTimeEnd1.Text = txtTime2.Text;
        txtTimeEnd2.Text = txtTime3.Text;
        txtTimeEnd3.Text = txtTime4.Text;
        txtTimeEnd4.Text = txtTime1.Text; // 구간4 종료 = 구간1 시작 (순환)
    }

    #endregion

    #region Spinner

    private void OnSpinUp(object sender, RoutedEventArgs e)
    {
        // The Tag is expected as "<TextBox name>_<max>", for example "txtTime1_24", which lets one
        // handler serve every spinner.
        if (sender is not RepeatButton btn || btn.Tag is not string tag) return;
        var parts = tag.Split('_');
        if (parts.Length < 2) return;

        var targetBox = (TextBox)FindName(parts[0]);
        int max = int.Parse(parts[1]);
        // Text that isn't a number is left unchanged, and a value already at max stays there.
        if (targetBox != null && int.TryParse(targetBox.Text, out int val) && val < max)
            targetBox.Text = (val + 1).ToString();
    }

    private void OnSpinDown(object sender, RoutedEventArgs e)
    {
        if (sender is not RepeatButton btn || btn.Tag is not string tag) return;
        var parts = tag.Split('_');
        if (parts.Length < 2) return;

        var targetBox = (TextBox)FindName(parts[0]);
        // The max in the Tag is not used here; the value only stops at 0.
        if (targetBox != null && int.TryParse(targetBox.Text, out int val) && val > 0)
            targetBox.Text = (val - 1).ToString();
    }

    private void OnManualBrightUp(object sender, RoutedEventArgs e)
    {
        if (int.TryParse(txtManualBright.Text, out int val) && val < 100)
            txtManualBright.Text = (val + 1).ToString();
    }

    private void OnManualBrightDown(object sender, RoutedEventArgs e)
    {
        if (int.TryParse(txtManualBright.Text, out int val) && val > 0)
            txtManualBright.Text = (val - 1).ToString();
    }

    #endregion

    #region 전송

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        try
        {
            // The payload is built before sending, so a parse problem in the controls surfaces in
            // the catch below.
            var bytes = BuildPayload();
            _logService.Info($"TX (밝기 고급): {BitConverter.ToString(bytes).Replace("-", " ")}");
            var result = await _messageService.SendHexAsync(HexCommand.BrightnessContinuousLighting, bytes);

            // Settings are saved whenever the send returns, whether or not it succeeded; only an
            // exception skips the save.
            SaveSettings();

            // A failed result that throws nothing shows no toast.
            if (result.IsSuccess)
                DialogService.Instance.ShowToast("밝기 설정 전송 완료", ToastType.Success);
        }
        catch (Exception ex)
        {
            _logService.Warn($"[FAIL] 밝기 전송 실패: {ex.Message}");
            DialogService.Instance.ShowToast($"밝기 전송 실패: {ex.Message}", ToastType.Error);
        }
    }

    private byte[] BuildPayload()
    {
        byte bLed1, bLed2, bLed3, bLed4;
        byte time1, time2, time3, time4;
        byte mode;
        byte luxMin, luxMax, brightMin, brightMax;

        // In every mode the layout is four brightness bytes, four time bytes, a mode byte, then
        // lux min, lux max, brightness min and brightness max; fields the mode doesn't use get
        // fixed values.
        if (rbManual.IsChecked == true)
        {
            // 수동: 0~100
            byte manual = ClampByte(txtManualBright.Text, 0, 100);
            bLed4 = bLed3 = bLed2 = bLed1 = manual;
            // These fixed time bytes are used as they are and do not go through ToBcdHour.
            time1 = 6; time2 = 16; time3 = 24; time4 = 34;
            mode = 0x00;
            luxMin = 50; luxMax = 100; brightMin = 20; brightMax = 100;
        }
        else if (rbTime.IsChecked == true)
        {
            // 시간대: 0~100
            bLed1 = ClampByte(txtBright1.Text, 0, 100);
            bLed2 = ClampByte(txtBright2.Text, 0, 100);
            bLed3 = ClampByte(txtBright3.Text, 0, 100);
            bLed4 = ClampByte(txtBright4.Text, 0, 100);
            time1 = ToBcdHour(txtTime1.Text);
            time2 = ToBcdHour(txtTime2.Text);
            time3 = ToBcdHour(txtTime3.Text);
            time4 = ToBcdHour(txtTime4.Text);
            mode = 0x00;
            luxMin = 50; luxMax = 100; brightMin = 20; brightMax = 100;
        }
        else
        {
            // CdS: CdS 모드 0x01
            const int defaultBright = 100;
            // CdS mode sends all four brightness bytes at 100, and the mode byte is 0x01 instead
            // of 0x00.
            bLed4 = bLed3 = bLed2 = bLed1 = (byte)defaultBright;
            time1 = 6; time2 = 16; time3 = 24; time4 = 34;
            mode = 0x01;
            luxMin = ClampByte(txtCdsLuxMin.Text, 0, 100);
            luxMax = ClampByte(txtCdsLuxMax.Text, 0, 100);
            brightMin = ClampByte(txtCdsBrightMin.Text, 0, 100);
            brightMax = ClampByte(txtCdsBrightMax.Text, 0, 100);
        }

        return [bLed1, bLed2, bLed3, bLed4, time1, time2, time3, time4, mode, luxMin, luxMax, brightMin, brightMax];
    }

    /// <summary>
    /// Converts an hour to packed BCD, where the tens digit goes in the high nibble: 16 becomes
    /// 1*16+6 = 0x16. Text that isn't a number counts as 0, and 0 is sent as 0x24, so hours 0 and
    /// 24 encode the same way.
    /// </summary>
    private static byte ToBcdHour(string text)
    {
        if (!int.TryParse(text, out int val)) val = 0;
        val = Math.Clamp(val, 0, 24);
        return val == 0 ? (byte)0x24 : (byte)((val / 10) * 16 + (val % 10));
    }

    private static byte ClampByte(string text, int min, int max)
    {
        // Text that isn't a number falls back to min, and the result is clamped, so "abc" becomes
        // 0 and "150" becomes 100 for the range 0 to 100.
        if (!int.TryParse(text, out int val)) val = min;
        return (byte)Math.Clamp(val, min, max);
    }

    #endregion

    #region CdS 센서

    private async void OnCdsRead(object sender, RoutedEventArgs e)
    {
        try
        {
            _logService.Info("TX: CDS 센서 읽기 (0x69)");
            var result = await _messageService.SendHexAsync(
                HexCommand.BrightnessSunSensor,
                new byte[] { 0x00 }
            );

            // The label shows the formatted status only when the call succeeded and returned a
            // value; every other case, including an exception, shows the failure text.
            if (result.IsSuccess && result.Value != null)
            {
                txtCdsValue.Text = HardwareTestService.FormatCdsStatus(result.Value.Data);
                _logService.Info($"RX: {txtCdsValue.Text}");
            }
            else
            {
                txtCdsValue.Text = "읽기 실패";
            }
        }
        catch (Exception ex)
        {
            txtCdsValue.Text = "읽기 실패";
            _logService.Warn($"CDS 읽기 실패: {ex.Message}");
        }
    }

    #endregion

    #region 설정 로드/저장

    private void LoadSettings()
    {
        var s = _settingService.Current;
        // Mode 1 selects time slots and 2 selects the sensor; any other stored value falls back to
        // manual. SaveSettings writes the same numbering.
        switch (s.BrightnessMode)
        {
            case 1: rbTime.IsChecked = true; break;
            case 2: rbCds.IsChecked = true; break;
            default: rbManual.IsChecked = true; break;
        }

        txtManualBright.Text = s.BrightnessManual.ToString();
        txtTime1.Text = s.BrightnessTime1.ToString();
        txtTime2.Text = s.BrightnessTime2.ToString();
        txtTime3.Text = s.BrightnessTime3.ToString();
        txtTime4.Text = s.BrightnessTime4.ToString();
        txtBright1.Text = s.BrightnessVal1.ToString();
        txtBright2.Text = s.BrightnessVal2.ToString();
        txtBright3.Text = s.BrightnessVal3.ToString();
        txtBright4.Text = s.BrightnessVal4.ToString();
        txtCdsLuxMin.Text = s.CdsLuxMin.ToString();
        txtCdsLuxMax.Text = s.CdsLuxMax.ToString();
        txtCdsBrightMin.Text = s.CdsBrightMin.ToString();
        txtCdsBrightMax.Text = s.CdsBrightMax.ToString();
    }

    private void SaveSettings()
    {
        int mode = rbTime.IsChecked == true ? 1 : rbCds.IsChecked == true ? 2 : 0;
        // Hours are stored as plain clamped integers from 0 to 24, not as BCD; the conversion
        // happens only in BuildPayload.
        _settingService.Update(s => s with
        {
            BrightnessMode = mode,
            BrightnessManual = ClampByte(txtManualBright.Text, 0, 100),
            BrightnessTime1 = Math.Clamp(ParseInt(txtTime1.Text), 0, 24),
            BrightnessTime2 = Math.Clamp(ParseInt(txtTime2.Text), 0, 24),
            BrightnessTime3 = Math.Clamp(ParseInt(txtTime3.Text), 0, 24),
            BrightnessTime4 = Math.Clamp(ParseInt(txtTime4.Text), 0, 24),
            BrightnessVal1 = ClampByte(txtBright1.Text, 0, 100),
            BrightnessVal2 = ClampByte(txtBright2.Text, 0, 100),
            BrightnessVal3 = ClampByte(txtBright3.Text, 0, 100),
            BrightnessVal4 = ClampByte(txtBright4.Text, 0, 100),
            CdsLuxMin = ClampByte(txtCdsLuxMin.Text, 0, 100),
            CdsLuxMax = ClampByte(txtCdsLuxMax.Text, 0, 100),
            CdsBrightMin = ClampByte(txtCdsBrightMin.Text, 0, 100),
            CdsBrightMax = ClampByte(txtCdsBrightMax.Text, 0, 100)
        });
    }
    /// <summary>
    /// Text that isn't a number becomes 0.
    /// </summary>
    private static int ParseInt(string s) => int.TryParse(s, out var v) ? v : 0;

    #endregion

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
