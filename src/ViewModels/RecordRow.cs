/*
 * Wraps one record as a selectable list row, deriving edit and delete rights from the session user
 * and record age, and formatting its score.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

public partial class RecordRow : ObservableObject
{
    public RecordItem Rec { get; }
    [ObservableProperty] private bool isSelected;

    public RecordRow(RecordItem rec)
    {
        Rec = rec;
    }

    /// <summary>True if the logged-in user owns this record and it's within 30 days.</summary>
    public bool CanDelete =>
        Rec.TeacherName == Session.Username &&
        (DateTime.Now - Rec.CreatedAt).TotalDays <= 30;

    /// <summary>
    /// Editing follows the same owner and 30-day rule as deleting.
    /// </summary>
    public bool CanEdit => CanDelete;

    /// <summary>
    /// Only positive scores get an explicit plus: 3 shows "+3", -2 shows "-2", 0 shows "0".
    /// </summary>
    public string ScoreText => Rec.Score > 0 ? $"+{Rec.Score}" : Rec.Score.ToString();
}
