/*
 * Shows the seat layout through SeatArrangementViewModel and handles mouse actions on seat
 * buttons, each of which carries its SeatItem in Tag. A left click opens the score dialog for the
 * seated student, and two right clicks swap seats. The appearance button edits room colors and
 * copies them into the view model. Closing the window triggers the view model's auto-save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;
using MessageBox = System.Windows.MessageBox;

namespace ClassMasterWPF.Views;

public partial class SeatArrangementWindow : Window
{
    private readonly SeatArrangementViewModel _vm;
    private readonly List<Rule> _rules;
    private readonly List<StudentViewModel> _students;
    /// <summary>
    /// First seat of a pending right-click swap; null while no swap is in progress.
    /// </summary>
    private SeatItem? _rightClickSelected;

    public SeatArrangementWindow(List<StudentViewModel> students, List<Rule> rules)
    {
        InitializeComponent();
        _students = students;
        _rules = rules;
        _vm = new SeatArrangementViewModel(students);
        DataContext = _vm;
        Closing += (_, _) => _vm.AutoSave();
    }

    private void Seat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not SeatItem seat) return;
        if (string.IsNullOrEmpty(seat.StudentId)) return;
        // Empty seats, and seats whose student id matches no loaded student, are ignored.
        var student = _students.FirstOrDefault(s => s.Model.Id == seat.StudentId);
        if (student == null) return;

        try
        {
            var dlg = new ScoreDialog(student, _rules) { Owner = this };
            dlg.ShowDialog();
            if (dlg.Changed) Title = $"座位安排 - {seat.StudentName} 已更新分数";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "打开加减分失败"); }
    }

    private void Seat_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not SeatItem seat) return;
        // Marks the right click as handled so it does not bubble on to parent elements.
        e.Handled = true;

        if (_rightClickSelected == null)
        {
            _rightClickSelected = seat;
            seat.IsSelected = true;
            Title = $"座位安排 - 已选中 {seat.Label}，右键点击另一个座位交换";
            return;
        }

        // Right-clicking the seat that is already selected only clears the selection.
        if (_rightClickSelected != seat)
        {
            _vm.Swap(_rightClickSelected, seat);
            Title = $"座位安排 - 已交换 {_rightClickSelected.Label} 与 {seat.Label}";
        }
        _rightClickSelected.IsSelected = false;
        _rightClickSelected = null;
    }

    private void SeatAppearance_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SeatAppearanceWindow(_vm.SelectedRoom?.Name ?? "") { Owner = this };
        dlg.ShowDialog();
        // The dialog result is not checked. Colors are read again from settings and applied only
        // when the room has a saved entry.
        if (_vm.SelectedRoom != null)
        {
            if (CardSettingsService.Current.RoomColors.TryGetValue(_vm.SelectedRoom.Name, out var color))
            {
                _vm.CurrentSeatColor = color;
            }
            if (CardSettingsService.Current.RoomFontColors.TryGetValue(_vm.SelectedRoom.Name, out var fontColor))
            {
                _vm.CurrentSeatFontColor = fontColor;
            }
        }
    }
}
