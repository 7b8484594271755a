/*
 * Prepares the app before any window opens: it enables legacy code-page encodings, creates cache
 * folders, optionally points every server-backed service at one host, publishes card settings as
 * an app resource, and replaces crashes with an error dialog.
 */
using System.Text;
using System.Windows;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF
{
    public partial class App : Application
    {
        public static CardSettings CardSettings => CardSettingsService.Current;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Without this, .NET cannot use code-page encodings such as GBK.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            CacheService.EnsureDirs();
            // CLASSMASTER_SERVER（服务器根地址）同时指定学校接口、对象存储与更新清单。
            var server = Environment.GetEnvironmentVariable("CLASSMASTER_SERVER")?.TrimEnd('/');
            if (!string.IsNullOrEmpty(server))
            {
                ApiService.BaseUrl = server;
                OssService.BaseUrl = server;
                UpdateService.ManifestUrl = server + "/version.json";
            }
            Resources["CardSettings"] = CardSettingsService.Current;
            DispatcherUnhandledException += (_, ex) =>
            {
                MessageBox.Show(ex.Exception.Message + "\n\n" + ex.Exception.GetType().Name, "发生错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after the dialog closes.
                ex.Handled = true;
            };
            base.OnStartup(e);
        }
    }
}
