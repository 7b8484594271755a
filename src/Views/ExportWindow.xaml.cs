/*
 * Exports one class's teaching log or score totals for a chosen date range as a CSV file. Each
 * button handler checks the class and the range, then asks for a save path before fetching
 * anything, so a cancelled dialog never reaches ApiService. It then builds the rows in a
 * StringBuilder and writes the file. Name and log text pass through CsvCell, while score numbers
 * are written as they are.
 */
using System.Windows;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views
{
    public partial class ExportWindow : Window
    {
        public ExportWindow(List<string> classNames)
        {
            InitializeComponent();
            // Both combos share one list of class names, and the range defaults to the 30 days
            // ending today.
            LogClassCombo.ItemsSource   = classNames;
            ScoreClassCombo.ItemsSource = classNames;
            StartDate.SelectedDate = DateTime.Today.AddDays(-30);
            EndDate.SelectedDate   = DateTime.Today;
            // With no classes nothing is preselected, so either export stops at the class check.
            if (classNames.Count > 0)
            {
                LogClassCombo.SelectedIndex = 0;
                ScoreClassCombo.SelectedIndex = 0;
            }
        }

        private async void ExportLog_Click(object sender, RoutedEventArgs e)
        {
            if (LogClassCombo.SelectedItem is not string cls) { MessageBox.Show("请选择班级"); return; }
            var s = StartDate.SelectedDate?.ToString("yyyy-MM-dd");
            var ed = EndDate.SelectedDate?.ToString("yyyy-MM-dd");
            // Zero-padded yyyy-MM-dd strings sort in calendar order, so CompareTo rejects a start
            // after the end while equal dates pass.
            if (s == null || ed == null || s.CompareTo(ed) > 0) { MessageBox.Show("请选择正确的日期范围"); return; }

            var sfd = new Microsoft.Win32.SaveFileDialog { Title = "保存教学日志", Filter = "CSV 文件|*.csv", FileName = $"教学日志_{Session.Username}_{cls}_{DateTime.Now:yyyyMMdd}.csv" };
            if (sfd.ShowDialog() != true) return;

            try
            {
                var (students, dates, data) = await ApiService.ExportLogAsync(cls, s, ed);
                if (students.Count == 0) { MessageBox.Show("该班级无学生数据"); return; }
                // Only export dates where some score was recorded.
                var taughtDates = dates
                    .Where(d => data.Keys.Any(k => k.EndsWith("_" + d) && !string.IsNullOrWhiteSpace(data[k]))).ToList();
                if (taughtDates.Count == 0) { MessageBox.Show("所选时间段内您没有任何加减分记录"); return; }

                // A date is a column only if some key ending in an underscore plus that date has a
                // non-blank value; cells are looked up by student name, underscore and date.
                var csv = new System.Text.StringBuilder();
                csv.AppendLine("学生姓名," + string.Join(",", taughtDates));
                foreach (var (_, studentName) in students)
                {
                    var row = new List<string> { CsvCell(studentName) };
                    foreach (var d in taughtDates)
                        row.Add(data.TryGetValue($"{studentName}_{d}", out var v) ? CsvCell(v) : "");
                    csv.AppendLine(string.Join(",", row));
                }
                // Writing UTF-8 with a byte order mark lets spreadsheet programs detect the
                // encoding of the non-ASCII headers and names.
                await System.IO.File.WriteAllTextAsync(sfd.FileName, csv.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                MessageBox.Show($"教学日志已导出（共 {taughtDates.Count} 个授课日）", "成功");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void ExportScores_Click(object sender, RoutedEventArgs e)
        {
            if (ScoreClassCombo.SelectedItem is not string cls) { MessageBox.Show("请选择班级"); return; }
            var s = StartDate.SelectedDate?.ToString("yyyy-MM-dd");
            var ed = EndDate.SelectedDate?.ToString("yyyy-MM-dd");
            if (s == null || ed == null || s.CompareTo(ed) > 0) { MessageBox.Show("请选择正确的日期范围"); return; }

            var sfd = new Microsoft.Win32.SaveFileDialog { Title = "保存分数统计", Filter = "CSV 文件|*.csv", FileName = $"分数统计_{Session.Username}_{cls}_{DateTime.Now:yyyyMMdd}.csv" };
            if (sfd.ShowDialog() != true) return;

            try
            {
                // Each student deconstructs to a name, added points, deducted points and a total,
                // in the header's order.
                var students = await ApiService.ExportScoresAsync(cls, s, ed);
                if (students.Count == 0) { MessageBox.Show("该班级无学生数据"); return; }
                var csv = new System.Text.StringBuilder();
                csv.AppendLine("学生姓名,加分总和,减分总和,总分");
                foreach (var (name, add, sub, total) in students)
                    csv.AppendLine($"{CsvCell(name)},{add},{sub},{total}");
                await System.IO.File.WriteAllTextAsync(sfd.FileName, csv.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                MessageBox.Show("分数统计已导出", "成功");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>Prevents commas in cell values from splitting columns.</summary>
        private static string CsvCell(string v) => v.Contains(',') || v.Contains('"') ? $"\"{v.Replace("\"", "\"\"")}\"" : v;
    }
}
