using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views
{
    public partial class StudentRecordsWindow : Window
    {
        private readonly StudentViewModel _student;
        private readonly StudentRecordsVm _vm;

        /// <summary>
        /// Opens showing at most the 20 newest records of one student. Date-filtered views show
        /// every match, and deletions are limited by each row's CanDelete.
        /// </summary>
        public StudentRecordsWindow(StudentViewModel student)
        {
            InitializeComponent();

            _student = student;
            Header.Text = student.Name + "（" + student.ClassName + "）的积分记录";

            // The view model receives the delete callbacks, so deletion, confirmation and reload
            // stay in this window while the grid buttons bind to the view model.
            _vm = new StudentRecordsVm(
                DeleteRecordAsync,
                DeleteSelectedAsync);
            DataContext = _vm;

            var cs = CardSettingsService.Current;
            Width = cs.StudentRecordsWindowWidth;
            Height = cs.StudentRecordsWindowHeight;

            // Both handlers run on Loaded. Column widths are restored right away, while the record
            // fetch completes later and only fills rows.
            Loaded += async (_, __) => await LoadDefaultAsync();
            Loaded += (_, __) => RestoreColumnWidths();
            Closing += (_, __) => SaveLayout();
        }

        private void RestoreColumnWidths()
        {
            var saved = CardSettingsService.Current.StudentRecordsColumnWidths;
            // An empty map means no saved layout, so the widths from the XAML definition stay in
            // place.
            if (saved.Count == 0) return;
            foreach (var col in RecordsGrid.Columns)
            {
                var header = col.Header as string;
                // Columns are matched by header text, so renaming a header drops its saved width.
                // Widths under 20 are ignored so a column that was collapsed cannot come back
                // unusably narrow.
                if (header != null && saved.TryGetValue(header, out var w) && w >= 20)
                    col.Width = new DataGridLength(w);
            }
        }

        private void SaveLayout()
        {
            var cs = CardSettingsService.Current;
            var widths = cs.StudentRecordsColumnWidths;
            // The map is cleared first so entries for headers that no longer exist do not pile up
            // in the settings.
            widths.Clear();
            foreach (var col in RecordsGrid.Columns)
            {
                var header = col.Header as string;
                if (header != null && col.ActualWidth >= 20)
                    widths[header] = col.ActualWidth;
            }

            // The window size is saved only when it exceeds 400×300. A tiny or minimized window
            // therefore never becomes the next default size.
            if (ActualWidth > 400) cs.StudentRecordsWindowWidth = ActualWidth;
            if (ActualHeight > 300) cs.StudentRecordsWindowHeight = ActualHeight;
            // Widths and window size are written in one save when the window closes.
            CardSettingsService.Save();
        }

        private async System.Threading.Tasks.Task LoadDefaultAsync()
        {
            try
            {
                _vm.StatusText = "加载中...";
                // The full record list is fetched, and ordering and the 20-row limit are applied
                // here on the client.
                var items = await ApiService.GetStudentRecordsAsync(_student.Model.Id);
                // 默认：按创建时间降序，只显示最近 20 条
                var latest = items
                    .OrderByDescending(r => r.CreatedAt)
                    .Take(20)
                    .ToList();
                // Rows are replaced only after the fetch succeeds, so a failed load keeps the
                // previous rows. The status text stays on the loading text in that case.
                _vm.Records.Clear();
                foreach (var r in latest) _vm.Records.Add(new RecordRow(r));
                _vm.StatusText = $"最近 {_vm.Records.Count} 条记录";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "加载失败");
            }
        }

        /// <summary>
        /// Refresh keeps the current filter. Delete handlers call this so the list the user was
        /// viewing is rebuilt after a delete.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadAsync()
        {
            // 有选日期：按日期查询；无选日期：加载默认最近20条
            if (_vm.StartDate.HasValue || _vm.EndDate.HasValue)
            {
                try
                {
                    _vm.StatusText = "加载中...";
                    var items = await ApiService.GetStudentRecordsAsync(_student.Model.Id);
                    if (_vm.StartDate.HasValue)
                        items = items.Where(r => r.CreatedAt >= _vm.StartDate.Value).ToList();
                    if (_vm.EndDate.HasValue)
                        items = items.Where(r => r.CreatedAt <= _vm.EndDate.Value.AddDays(1)).ToList();
                    items = items.OrderByDescending(r => r.CreatedAt).ToList();
                    _vm.Records.Clear();
                    foreach (var r in items) _vm.Records.Add(new RecordRow(r));
                    _vm.StatusText = $"共 {_vm.Records.Count} 条记录";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "刷新失败");
                }
            }
            else
            {
                await LoadDefaultAsync();
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        /// <summary>
        /// This repeats ReloadAsync's filtered branch. With no dates set, it lists all records
        /// instead of the newest 20.
        /// </summary>
        private async void SearchByDate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _vm.StatusText = "加载中...";
                var items = await ApiService.GetStudentRecordsAsync(_student.Model.Id);
                if (_vm.StartDate.HasValue)
                    items = items.Where(r => r.CreatedAt >= _vm.StartDate.Value).ToList();
                if (_vm.EndDate.HasValue)
                    items = items.Where(r => r.CreatedAt <= _vm.EndDate.Value.AddDays(1)).ToList();
                items = items.OrderByDescending(r => r.CreatedAt).ToList();
                _vm.Records.Clear();
                foreach (var r in items) _vm.Records.Add(new RecordRow(r));
                _vm.StatusText = $"共 {_vm.Records.Count} 条记录";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "查询失败");
            }
        }

        private async void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Both dates are cleared before reloading so a later Refresh also uses the default
            // newest-20 view.
            _vm.StartDate = null;
            _vm.EndDate = null;
            await LoadDefaultAsync();
        }

        private async System.Threading.Tasks.Task DeleteRecordAsync(RecordRow row)
        {
            if (MessageBox.Show($"确认删除该条记录（{row.Rec.StudentName} {row.ScoreText}）？",
                                "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            try
            {
                await ApiService.DeleteRecordAsync(row.Rec.Id);
                // The list is reloaded rather than having the row removed, so the grid matches the
                // server after the delete.
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "删除失败");
            }
        }

        private async System.Threading.Tasks.Task DeleteSelectedAsync()
        {
            var selected = _vm.Records.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("请先勾选要删除的记录", "提示");
                return;
            }

            // 权限过滤
            var deletable = selected.Where(r => r.CanDelete).ToList();
            // Rows without CanDelete are still reported in the counts, so the user learns how many
            // will be skipped.
            var notPermitted = selected.Except(deletable).ToList();

            if (deletable.Count == 0)
            {
                // The message states the permission rule as only the user's own records within 30
                // days. The rule itself comes from each row's CanDelete.
                MessageBox.Show($"选中的 {notPermitted.Count} 条记录均无权限删除（仅限本人 30 天内）",
                                "无权限");
                return;
            }

            var msg = $"确认删除选中的 {deletable.Count} 条记录？";
            if (notPermitted.Count > 0)
                msg += $"\n（另有 {notPermitted.Count} 条无权限删除，将跳过）";
            if (MessageBox.Show(msg, "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            try
            {
                int ok = 0;
                foreach (var row in deletable)
                {
                    // Records are deleted one at a time and a failure skips only that record. ok
                    // counts successes, so the final message can report fewer than were confirmed.
                    try { await ApiService.DeleteRecordAsync(row.Rec.Id); ok++; }
                    catch { }
                }
                // The reload happens even after partial failures, so rows that were not deleted
                // show again.
                await ReloadAsync();
                MessageBox.Show($"已删除 {ok} 条记录", "完成");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "删除失败");
            }
        }
    }
}
