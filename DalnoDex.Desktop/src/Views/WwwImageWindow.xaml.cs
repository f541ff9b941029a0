/*
 * Makes a WwwImageViewModel from the passed-in services the window's data context, and cancels its
 * work when the window closes.
 */
using System.Windows;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

public partial class WwwImageWindow : Window
{
    private readonly WwwImageViewModel _vm;

    public WwwImageWindow(
        FirmwareService firmwareService,
        MessageService messageService,
        LogService logService)
    {
        InitializeComponent();
        // The view model is created here rather than passed in, so this window owns it for its
        // whole lifetime.
        _vm = new WwwImageViewModel(firmwareService, messageService, logService);
        DataContext = _vm;
    }

    private void OnClosed(object sender, System.EventArgs e)
    {
        _vm.Cancel();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
