/*
 * Shows the caller's settings view model and, once loaded, docks beside its owner: to its left if
 * that fits on the virtual screen, otherwise to its right, then kept within the screen.
 */
using System;
using System.Windows;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views
{
    public partial class SignalFilterWindow : Window
    {
        public SignalFilterWindow(SettingsViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void OnLoadedDockToOwner(object sender, RoutedEventArgs e)
        {
            var owner = Owner;
            if (owner == null) return;
            // Capped at the owner's height, but never below MinHeight.
            MaxHeight = Math.Max(MinHeight, owner.Height);
            Top = owner.Top;
            double virtLeft = SystemParameters.VirtualScreenLeft;
            double virtRight = virtLeft + SystemParameters.VirtualScreenWidth;
            double left = owner.Left - Width - 8;
            if (left < virtLeft) left = owner.Left + owner.Width + 8;
            // Pulled back inside the right screen edge, yet never past the left edge.
            if (left + Width > virtRight) left = Math.Max(virtLeft, virtRight - Width);
            Left = left;
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
