/*
 * Shows a list of strings under a given title and returns the index the user confirmed in
 * SelectedIndex. The dialog closes by setting DialogResult.
 */
using System.Windows;
using System.Windows.Input;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// 관리번호(콤보) 선택 다이얼로그
/// </summary>
public partial class ComboSelectDialog : Window
{
    /// <summary>
    /// Stays 0 unless OK or a double-click confirms a selection.
    /// </summary>
    public int SelectedIndex { get; private set; }

    public ComboSelectDialog(string title, string[] items, int selectedIndex = 0)
    {
        InitializeComponent();
        Title = title;
        lblTitle.Text = title;

        foreach (var item in items)
            lstItems.Items.Add(item);

        // The lower bound becomes -1 when items is empty, so the clamp gives -1 (no selection) and
        // never has min above max; with 3 items, a requested index of 5 becomes 2.
        lstItems.SelectedIndex = Math.Clamp(selectedIndex, Math.Min(0, items.Length - 1), items.Length - 1);
        lstItems.ScrollIntoView(lstItems.SelectedItem);
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // When nothing is selected, the dialog stays open.
        if (lstItems.SelectedIndex < 0) return;
        SelectedIndex = lstItems.SelectedIndex;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (lstItems.SelectedIndex < 0) return;
        SelectedIndex = lstItems.SelectedIndex;
        DialogResult = true;
    }
}
