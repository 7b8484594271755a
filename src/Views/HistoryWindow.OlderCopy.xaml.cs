/*
 * A history window whose class filters start from the main view model's class list and current
 * selection. Its grid column widths persist between openings through CardSettingsService, keyed by
 * header text.
 */
using System.Windows;
using System.Linq;
using ClassMasterWPF.ViewModels;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views
{
    public partial class HistoryWindow : Window
    {
        private readonly HistoryViewModel _vm = new();

        public HistoryWindow(MainViewModel main)
        {
            InitializeComponent();
            var selectedNames = main.Classes.Where(c => c.IsSelected).Select(c => c.Name);
            _vm.InitFilters(main.Classes.Select(c => c.Name), selectedNames);
            DataContext = _vm;
            Loaded += async (_, _) => await _vm.LoadAsync();
            Loaded += (_, _) => RestoreColumnWidths();
            Closing += (_, _) => SaveColumnWidths();
        }

        private void ClassFilter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes raised before the window has loaded are skipped, since the Loaded
            // handler performs the first load anyway.
            if (IsLoaded) _ = _vm.LoadAsync();
        }

        /// <summary>Restore previously saved column widths from user settings.</summary>
        private void RestoreColumnWidths()
        {
            var widths = CardSettingsService.Current.HistoryColumnWidths;
            if (widths.Count == 0) return;
            foreach (var col in RecordGrid.Columns)
            {
                // Only text headers are matched, and saved widths under 20 are ignored, so a
                // column cannot come back collapsed.
                if (col.Header is string h && widths.TryGetValue(h, out var w) && w >= 20)
                    col.Width = new System.Windows.Controls.DataGridLength(w);
            }
        }

        /// <summary>Save current column widths to user settings.</summary>
        private void SaveColumnWidths()
        {
            var widths = CardSettingsService.Current.HistoryColumnWidths;
            // Clearing first drops widths saved for headers the grid no longer has.
            widths.Clear();
            foreach (var col in RecordGrid.Columns)
            {
                if (col.Header is string h && col.ActualWidth >= 20)
                    widths[h] = col.ActualWidth;
            }
            CardSettingsService.Save();
        }
    }
}
