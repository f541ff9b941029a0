/*
 * Shows a title and an allowed range, prefills a value clamped into it, and on OK accepts only an
 * integer within the inclusive bounds, exposing it as Value.
 */
using System.Windows;

namespace DalnoDex.Desktop.Views;

/// <summary>정수 하나를 범위 안에서 입력받는 대화상자 (스케줄 항목의 속도·유지시간 편집).</summary>
public partial class NumberInputDialog : Window
{
    private readonly int _min;
    private readonly int _max;

    public int Value { get; private set; }

    public NumberInputDialog(string title, int value, int min, int max)
    {
        InitializeComponent();
        _min = min;
        _max = max;
        // A value of 150 with a range of 1..100 starts as 100.
        Value = Math.Clamp(value, min, max);
        Title = title;
        lblTitle.Text = title;
        lblRange.Text = $"{min} ~ {max}";
        txtValue.Text = Value.ToString();
        // Selecting all on load lets typing replace the prefilled number.
        Loaded += (_, _) => { txtValue.Focus(); txtValue.SelectAll(); };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // With 1..100, "100" passes; "101" or "abc" keeps the dialog open.
        if (!int.TryParse(txtValue.Text.Trim(), out var v) || v < _min || v > _max)
        {
            lblRange.Text = $"{_min} ~ {_max} 사이의 숫자를 입력하세요";
            txtValue.Focus();
            txtValue.SelectAll();
            return;
        }
        Value = v;
        DialogResult = true;
    }
}
