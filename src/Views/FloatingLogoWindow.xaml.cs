/*
 * A small window that restores its last position, can be dragged, and shows or hides the
 * application's main window on double-click or from its context menu. Its position is clamped to
 * the current work area both on load and on save, and is stored through CardSettingsService.
 */
using System.Windows;
using System.Windows.Input;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views
{
    public partial class FloatingLogoWindow : Window
    {
        public FloatingLogoWindow()
        {
            InitializeComponent();

            var s = CardSettingsService.Current;
            var wa = SystemParameters.WorkArea;
            if (s.HasFloatingIconPos)
            {
                // Keep on screen even if the monitor layout changed since last run.
                Left = Math.Clamp(s.FloatingIconX, wa.Left, wa.Right - Width);
                Top  = Math.Clamp(s.FloatingIconY, wa.Top,  wa.Bottom - Height);
            }
            else
            {
                // Without a saved position it sits 12 units in from the bottom-right corner; with
                // a work area 1920 wide and Width 64, Left is 1844.
                Left = wa.Right - Width - 12;
                Top  = wa.Bottom - Height - 12;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount >= 2) { ToggleMain(); return; }   // double-click → show/hide main
            // DragMove returns only after the button is released, so SavePosition records where
            // the drag ended; a plain click saves the unchanged spot.
            try { DragMove(); } catch { /* already dragging */ }
            SavePosition();                                    // single-click/drag end → remember
        }

        private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The event is marked handled and the menu is opened by hand, with this window as its
            // placement target.
            e.Handled = true;
            if (ContextMenu != null) { ContextMenu.PlacementTarget = this; ContextMenu.IsOpen = true; }
        }

        /// <summary>Show the main window if hidden, hide it if showing.</summary>
        private void ToggleMain()
        {
            var main = Application.Current.MainWindow;
            if (main == null) return;
            if (main.IsVisible) { main.Hide(); return; }
            main.Show();
            // Show alone leaves a minimized window minimized, so the state is restored before
            // Activate brings it forward.
            if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
            main.Activate();
        }

        private void Toggle_Click(object sender, RoutedEventArgs e) => ToggleMain();

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            SavePosition();
            Application.Current.Shutdown();
        }

        private void SavePosition()
        {
            var s = CardSettingsService.Current;
            // Clamp to work area so it can never be saved fully off-screen.
            var wa = SystemParameters.WorkArea;
            s.FloatingIconX = Math.Clamp(Left, wa.Left, wa.Right - Width);
            s.FloatingIconY = Math.Clamp(Top,  wa.Top,  wa.Bottom - Height);
            s.HasFloatingIconPos = true;
            CardSettingsService.Save();
        }
    }
}
