/*
 * Collects a new student's details in a dialog and submits them through
 * ApiService.AddStudentAsync. Three triggers share TrySaveAsync: Save, Save-and-continue, and
 * Enter in the name box. TrySaveAsync checks the name and class, sends the data, raises
 * StudentAdded and reports whether it succeeded. Save then closes the dialog with DialogResult
 * true. The other two triggers clear the personal fields for the next entry, while the class,
 * gender and duty choices stay as they were.
 */
using System.Windows;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views;

public partial class AddStudentWindow : Window
{
    /// <summary>任意一次添加成功后触发，供主窗口刷新学生列表。</summary>
    public event Action? StudentAdded;

    public AddStudentWindow(IReadOnlyList<string> classNames)
    {
        InitializeComponent();
        // The first class is preselected; with an empty list nothing is selected, so every save
        // attempt stops at the class check.
        ClassCombo.ItemsSource = classNames;
        if (classNames.Count > 0)
            ClassCombo.SelectedIndex = 0;
        Loaded += (_, _) => NameBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (await TrySaveAsync(showSuccess: true))
            DialogResult = true;
    }

    private async void SaveContinue_Click(object sender, RoutedEventArgs e)
    {
        if (await TrySaveAsync(showSuccess: false))
            ResetPersonalFields();
    }

    private async void NameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;
        // Marking Enter handled keeps the key press from going on to other handlers after it
        // starts a save.
        e.Handled = true;
        if (await TrySaveAsync(showSuccess: false))
            ResetPersonalFields();
    }

    /// <returns>保存成功返回 true</returns>
    private async Task<bool> TrySaveAsync(bool showSuccess)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show("请输入学生姓名", "提示");
            NameBox.Focus();
            return false;
        }

        if (ClassCombo.SelectedItem is not string cls || cls.Length == 0)
        {
            MessageBox.Show("请选择班级", "提示");
            return false;
        }

        // With no gender item selected, a fixed default is sent.
        var gender = (GenderBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "男";

        try
        {
            // Arguments are positional, so their order, including the two fixed empty strings,
            // must match the AddStudentAsync parameter list.
            await ApiService.AddStudentAsync(
                cls, name, gender,
                StudentNumberBox.Text.Trim(),
                IdBox.Text.Trim(),
                NativePlaceBox.Text.Trim(),
                PhoneBox.Text.Trim(),
                DutyBox.Text?.Trim() ?? "",
                DormitoryBox.Text.Trim(),
                "",
                "",
                PoliticalBox.Text?.Trim() ?? "",
                EthnicityBox.Text?.Trim() ?? "",
                SourcePlaceBox.Text.Trim(),
                ReligionBox.Text.Trim(),
                ComboText(RuralBox),
                ComboText(OnlyChildBox));
        }
        catch (Exception ex)
        {
            // Any failure is shown and reported as false, so StudentAdded is not raised and the
            // form keeps what was typed.
            MessageBox.Show(ex.Message, "添加失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // The event fires before the optional success box, so listeners refresh while that box is
        // still open.
        StudentAdded?.Invoke();

        if (showSuccess)
            MessageBox.Show($"已添加学生「{name}」到 {cls}", "完成",
                MessageBoxButton.OK, MessageBoxImage.Information);

        return true;
    }

    private void ResetPersonalFields()
    {
        NameBox.Clear();
        StudentNumberBox.Clear();
        IdBox.Clear();
        NativePlaceBox.Clear();
        PhoneBox.Clear();
        DormitoryBox.Clear();
        PoliticalBox.Text = "";
        EthnicityBox.Text = "";
        SourcePlaceBox.Clear();
        ReligionBox.Clear();
        ClearCombo(RuralBox);
        ClearCombo(OnlyChildBox);
        NameBox.Focus();
    }

    /// <summary>
    /// Typed text wins over the selection, so an editable combo with " abc " yields "abc";
    /// otherwise the selected ComboBoxItem's content is used, or an empty string if nothing is
    /// selected.
    /// </summary>
    private static string ComboText(System.Windows.Controls.ComboBox cb)
    {
        if (!string.IsNullOrWhiteSpace(cb.Text))
            return cb.Text.Trim();
        return (cb.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()?.Trim() ?? "";
    }

    /// <summary>
    /// Editable combos keep free text, so they are cleared through Text; the others are cleared by
    /// removing the selection.
    /// </summary>
    private static void ClearCombo(System.Windows.Controls.ComboBox cb)
    {
        if (cb.IsEditable)
            cb.Text = "";
        else
            cb.SelectedIndex = -1;
    }
}
