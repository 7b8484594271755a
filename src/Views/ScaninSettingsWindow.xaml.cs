/*
 * Fills its fields from the settings object, and on save writes the edited values back to that
 * same object, persists it and reports the outcome through DialogResult.
 */
using System.Windows;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views;

public partial class ScaninSettingsWindow : Window
{
    private readonly ScaninSettings _settings;

    public ScaninSettingsWindow(ScaninSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        UrlBox.Text    = settings.ExamBaseUrl;
        UserBox.Text   = settings.ExamUser;
        PassBox.Password = settings.ExamPass;
        SecretBox.Text = settings.DeviceSecret;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Null becomes empty; URL, user and secret are trimmed, but the password is kept as typed.
        _settings.ExamBaseUrl   = (UrlBox.Text   ?? "").Trim();
        _settings.ExamUser      = (UserBox.Text  ?? "").Trim();
        _settings.ExamPass      = (PassBox.Password ?? "");
        _settings.DeviceSecret  = (SecretBox.Text ?? "").Trim();
        _settings.Save();
        // ShowDialog's caller receives true here, and false from Cancel_Click.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
