/*
 * Holds one honor image slot: an empty Key means nothing is uploaded, which drives HasImage and
 * Tip. LoadAsync fetches the bitmap through HonorService and assigns Image only when one comes
 * back.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

public partial class HonorSlotViewModel : ObservableObject
{
    public HonorService.Slot Slot { get; set; }
    public string Label { get; set; } = "";
    public string Key { get; set; } = "";
    [ObservableProperty] BitmapImage? image;
    public bool HasImage => !string.IsNullOrEmpty(Key);
    public string PublicUrl => HonorService.PublicUrl(Key);
    public string Tip => HasImage ? $"{Label}（点击放大）" : $"{Label}（未上传）";

    public async Task LoadAsync()
    {
        if (!HasImage) return;
        var bmp = await HonorService.LoadAsync(Key);
        if (bmp != null) Image = bmp;
    }
}
