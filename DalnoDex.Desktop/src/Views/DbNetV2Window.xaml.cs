/*
 * Hosts the DbNetV2 screen, with the injected view model as its data context.
 */
using System.Windows;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

public partial class DbNetV2Window : Window
{
    public DbNetV2Window(DbNetV2ViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
