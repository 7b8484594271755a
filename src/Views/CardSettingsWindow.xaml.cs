/*
 * Binds the window to the shared CardSettingsService.Current object, so edits change the live
 * settings; Save only persists them and then closes.
 */
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views;

/// <summary>外观设置：直接编辑 CardSettingsService.Current，section 选定打开的页（card / score / notice / seat / pick）。</summary>
public partial class CardSettingsWindow : Window
{
    public CardSettingsWindow(string section)
    {
        InitializeComponent();
        DataContext = CardSettingsService.Current;
        // A tab is chosen by its Tag; a section that matches no tab opens the first tab.
        Tabs.SelectedItem = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Tag == section) ?? Tabs.Items[0];
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        CardSettingsService.Save();
        Close();
    }

    /// <summary>
    /// Reset is handled by CardSettingsService and does not close the window.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e) => CardSettingsService.Reset();
}
