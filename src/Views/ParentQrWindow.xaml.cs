/*
 * Renders the parent query URL from ApiService as a QR image and also shows the URL as plain text.
 */
using System.Windows;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views;

public partial class ParentQrWindow : Window
{
    public ParentQrWindow()
    {
        InitializeComponent();
        var url = ApiService.GetParentQueryUrl();
        QrImage.Source = QrService.Generate(url);
        UrlText.Text = url;
    }
}
