/*
 * Modal confirmation whose DialogResult is true to discard changes and false to stay; the
 * borderless window is dragged by its title bar.
 */
using System.Windows;
using System.Windows.Input;

namespace ScreenRecorder.Views
{
    public partial class UnsavedChangesDialog : Window
    {
        public UnsavedChangesDialog() { InitializeComponent(); }
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        private void DiscardButton_Click(object sender, RoutedEventArgs e) { DialogResult = true; }
        private void StayButton_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
