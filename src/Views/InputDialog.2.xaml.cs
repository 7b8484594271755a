using System.Windows;

namespace ClassMasterWPF.Views
{
    public partial class InputDialog : Window
    {
        private InputDialog(string title, string prompt, string defaultValue)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            InputBox.Text = defaultValue;
            Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
        }

        /// <summary>
        /// Setting DialogResult closes the modal dialog; Cancel returns false through IsCancel.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        public static string? Show(string title, string prompt, string defaultValue = "")
        {
            var dlg = new InputDialog(title, prompt, defaultValue);
            // Returns null on cancel, so callers can tell it apart from an empty entry.
            return dlg.ShowDialog() == true ? dlg.InputBox.Text : null;
        }
    }
}
