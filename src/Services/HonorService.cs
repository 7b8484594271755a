/*
 * Stores and fetches honor photos in object storage, with three photo positions per honor.
 * UploadAsync reads the file and runs Compress when it is over MaxBytes. It then builds a
 * timestamped key, puts the bytes through OssService and returns the key for the caller to keep.
 * LoadAsync turns such a key back into an image and PublicUrl turns it into an address; both go
 * through OssService.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace ClassMasterWPF.Services;

/// <summary>荣誉图片：三个图位的上传（压缩到 2MB 以内，存入对象存储）与读取。</summary>
public static class HonorService
{
    public enum Slot { Entry, Cert, Hold }

    public static readonly Slot[] AllSlots = { Slot.Entry, Slot.Cert, Slot.Hold };

    private const long MaxBytes = 2 * 1024 * 1024;

    public static string SlotLabel(Slot slot) => slot switch
    {
        Slot.Entry => "录入图片",
        Slot.Cert => "证书图片",
        _ => "手持证书照片",
    };

    /// <summary>上传图片并返回对象存储中的 key；超过 2MB 的图片先压缩为 JPEG。</summary>
    public static async Task<string> UploadAsync(string studentId, string honorId, Slot slot, string filePath)
    {
        var data = await File.ReadAllBytesAsync(filePath);
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // Compress only ever returns JPEG bytes, so the extension is set to ".jpg" to keep the key
        // and the content type in step with the data.
        if (data.Length > MaxBytes) { data = Compress(data); ext = ".jpg"; }
        // An empty honor id becomes "new", so a photo can be uploaded before its honor exists;
        // e.g. student "S1" with no honor in the Cert slot gives
        // "honors/S1/new_cert_<timestamp>.jpg", with local time to the second.
        var id = string.IsNullOrEmpty(honorId) ? "new" : honorId;
        var key = $"honors/{studentId}/{id}_{slot.ToString().ToLowerInvariant()}_{DateTime.Now:yyyyMMddHHmmss}{ext}";
        // Any extension other than .png or .bmp is sent as JPEG.
        var type = ext == ".png" ? "image/png" : ext == ".bmp" ? "image/bmp" : "image/jpeg";
        if (!await OssService.PutObjectAsync(key, data, type))
            throw new ApiException("图片上传失败，请检查网络后重试");
        return key;
    }

    /// <summary>逐步降低质量与尺寸，直到 JPEG 小于 2MB。</summary>
    private static byte[] Compress(byte[] data)
    {
        BitmapSource bmp = AvatarService.LoadImage(data);
        int quality = 85;
        while (true)
        {
            var enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            enc.Save(ms);
            if (ms.Length <= MaxBytes) return ms.ToArray();
            // Each pass tries qualities 85, 75, 65 and then 55; once quality is 60 or lower, each
            // further pass keeps quality 55 and scales the image to 80% per side instead.
            if (quality > 60) quality -= 10;
            else bmp = new TransformedBitmap(bmp, new System.Windows.Media.ScaleTransform(0.8, 0.8));
        }
    }

    /// <summary>读取失败（不存在、网络错误、无法解码）时返回 null。</summary>
    public static async Task<BitmapImage?> LoadAsync(string key)
    {
        try
        {
            var bytes = await OssService.GetObjectAsync(key);
            return bytes == null ? null : AvatarService.LoadImage(bytes);
        }
        catch { return null; }
    }

    /// <summary>
    /// An empty key gives an empty string rather than a storage address.
    /// </summary>
    public static string PublicUrl(string key) => string.IsNullOrEmpty(key) ? "" : OssService.ObjectUrl(key);
}
