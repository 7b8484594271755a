using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

public partial class ClassItemViewModel : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isPreferred;
    public string Name { get; set; } = "";
    public Action? OnChanged { get; set; }

    partial void OnIsSelectedChanged(bool value) => OnChanged?.Invoke();
}

public partial class RecordRow : ObservableObject
{
    public RecordItem Rec { get; }
    [ObservableProperty] private bool isSelected;

    public RecordRow(RecordItem rec) => Rec = rec;
    /// <summary>
    /// Only the signed-in teacher's own entries created within the last 30 days count as deletable;
    /// the same rule gates single and bulk delete.
    /// </summary>
    public bool CanDelete => Rec.TeacherName == Session.Username && (DateTime.Now - Rec.CreatedAt).TotalDays <= 30;
    /// <summary>
    /// Positive scores get an explicit plus sign, so 5 shows as "+5", while 0 shows as "0" and -3
    /// as "-3".
    /// </summary>
    public string ScoreText => Rec.Score > 0 ? $"+{Rec.Score}" : $"{Rec.Score}";
}
