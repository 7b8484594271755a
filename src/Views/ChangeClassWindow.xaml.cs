/*
 * Shows the student and current class, lets the user pick a target class, and on OK stores the
 * pick in SelectedClass and closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClassMasterWPF.Views
{
    // 目标班级选择器。
    public partial class ChangeClassWindow : Window
    {
        public string SelectedClass { get; private set; } = "";

        public ChangeClassWindow(string studentName, string currentClass, System.Collections.Generic.List<string> targetClasses)
        {
            InitializeComponent();
            StudentText.Text = "学生：" + studentName;
            CurrentClassText.Text = "当前班级：" + currentClass;
            ClassCombo.ItemsSource = targetClasses;
            // With an empty list nothing is selected, so OK only shows the prompt.
            if (targetClasses.Count > 0) ClassCombo.SelectedIndex = 0;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var sel = ClassCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(sel)) { MessageBox.Show("请选择要转入的班级", "提示"); return; }
            SelectedClass = sel;
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }
    }
}
