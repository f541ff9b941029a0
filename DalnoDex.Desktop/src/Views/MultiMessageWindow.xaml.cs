/*
 * Builds a MultiMessageViewModel from the given services, with onSent set as its MessageSent
 * callback, and saves its messages when the window starts closing.
 */
using System.ComponentModel;
using System.Windows;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

/// <summary>ASCII 다중 메시지 창: <see cref="MultiMessageViewModel"/>을 담고, 닫을 때 입력한 메시지를 저장한다.</summary>
public partial class MultiMessageWindow : Window
{
    private readonly MultiMessageViewModel _vm;

    public MultiMessageWindow(MessageService messageService, SettingService settingService, LogService logService, Action<string> onSent)
    {
        _vm = new MultiMessageViewModel(messageService, settingService, logService) { MessageSent = onSent };
        DataContext = _vm;
        InitializeComponent();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Runs for the close button and for every other way the window is closed, so the messages are
    /// saved on each close path.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        _vm.SaveMessages();
        base.OnClosing(e);
    }
}
