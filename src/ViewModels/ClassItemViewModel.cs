using CommunityToolkit.Mvvm.ComponentModel;

namespace ClassMasterWPF.ViewModels;

/// <summary>
/// Bindable class entry. Exposes IsSelected / IsPreferred with property change
/// notifications so bound toggles refresh.
/// </summary>
public partial class ClassItemViewModel : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>
    /// Raised whenever IsSelected is toggled.
    /// </summary>
    public System.Action? OnChanged { get; set; }

    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isPreferred;

    /// <summary>
    /// Fires only when IsSelected changes, after the new value is stored; toggling IsPreferred
    /// never calls OnChanged.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => OnChanged?.Invoke();
}
