/*
 * Shows diagnostics bound to its own view model, while the engineer tools panel binds separately
 * to the settings view model.
 */
using System.Windows;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

public partial class DiagnosticsWindow : Window
{
    public DiagnosticsWindow(DiagnosticsViewModel vm, SettingsViewModel settingsVm)
    {
        InitializeComponent();
        DataContext = vm;
        EngineerToolsHost.DataContext = settingsVm;
    }
}
