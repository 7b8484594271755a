/*
 * Shows a student's fields in text boxes and sends all of them back in one update. The ID number
 * is shown only in masked form, and Save checks the box against that mask to decide what to send.
 * During the call the save button is disabled. Success sets DialogResult to true, which closes the
 * window. Failure shows the message and leaves the window open for another try.
 */
using System.Windows;
using ClassMasterWPF.Helpers;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

/// <summary>编辑学生资料；保存成功后 DialogResult 为 true，由调用方刷新学生列表。</summary>
public partial class EditStudentWindow : Window
{
    private readonly StudentViewModel _student;

    public EditStudentWindow(StudentViewModel s, List<string> classNames)
    {
        InitializeComponent();
        _student = s;
        var m = s.Model;
        Title = "编辑学生信息 - " + m.Name;
        ClassText.Text = "班级：" + m.ClassName;
        NameBox.Text = m.Name;
        GenderBox.Text = m.Gender;
        StudentNumberBox.Text = m.StudentNumber;
        // 身份证号只显示打码后的文本
        IdBox.Text = Privacy.MaskIdNumber(m.IdNumber);
        NativePlaceBox.Text = m.NativePlace;
        PhoneBox.Text = m.Phone;
        DutyBox.Text = m.ClassRoles;
        DormitoryBox.Text = m.Dormitory;
        GroupNameBox.Text = m.GroupName;
        NicknameBox.Text = m.Nickname;
        PoliticalBox.Text = m.PoliticalStatus;
        EthnicityBox.Text = m.Ethnicity;
        SourcePlaceBox.Text = m.SourcePlace;
        ReligionBox.Text = m.Religion;
        RuralBox.Text = m.RuralHousehold;
        OnlyChildBox.Text = m.OnlyChild;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only the name is required; the other fields are trimmed and may be empty.
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show("请输入学生姓名", "提示");
            NameBox.Focus();
            return;
        }

        var m = _student.Model;
        // 仍是原号码的打码文本时发回原号码，不把打码文本当作新号码保存
        var idNumber = Privacy.IsUnchangedMasked(IdBox.Text, m.IdNumber) ? m.IdNumber : IdBox.Text.Trim();

        // Disabling the button blocks a second submit while the update is awaited.
        SaveBtn.IsEnabled = false;
        try
        {
            await ApiService.UpdateStudentAsync(m.Id, name, GenderBox.Text.Trim(), idNumber,
                PhoneBox.Text.Trim(), StudentNumberBox.Text.Trim(), NativePlaceBox.Text.Trim(),
                DutyBox.Text.Trim(), DormitoryBox.Text.Trim(), GroupNameBox.Text.Trim(), NicknameBox.Text.Trim(),
                PoliticalBox.Text.Trim(), EthnicityBox.Text.Trim(), SourcePlaceBox.Text.Trim(),
                ReligionBox.Text.Trim(), RuralBox.Text.Trim(), OnlyChildBox.Text.Trim());
            // This line is reached only if the update did not throw.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SaveBtn.IsEnabled = true;
        }
    }
}
