/*
 * Builds its view model from the given services and binds it as data context, runs the read
 * command from the load handler when it can execute, and calls Cancel from the close handler.
 */
using System;
using System.Windows;
using DalnoDex.Desktop.ViewModels;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views
{
    public partial class HubModeWindow : Window
    {
        private readonly HubModeViewModel _vm;
        
        // MessageService・LogService を外部から受け取るようにしておくと便利
        public HubModeWindow(MessageService messageService, LogService logService)
        {
            InitializeComponent();
            // Set after InitializeComponent, so bindings resolve against this view model.
            _vm = new HubModeViewModel(messageService, logService);
            DataContext = _vm;
        }
        
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Read を即実行（自動で始めたいなら）
            if (_vm.ReadCommand.CanExecute(null))
            {
                // Awaited inside async void, so exceptions go to the dispatcher, not a caller.
                await _vm.ReadCommand.ExecuteAsync(null);
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // ウィンドウを閉じるときの処理
            _vm.Cancel();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.Close(); // ボタンで手動で閉じる
        }
    }
}
