/*
 * Encodes text as a QR code at medium error correction, renders it as PNG at 10 pixels per module,
 * and decodes that through AvatarService.LoadImage; null text is encoded as empty.
 */
using System.Windows.Media;
using QRCoder;

namespace ClassMasterWPF.Services;

/// <summary>二维码生成（QRCoder → 冻结的 BitmapImage）。</summary>
public static class QrService
{
    public static ImageSource Generate(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M);
        return AvatarService.LoadImage(new PngByteQRCode(data).GetGraphic(10));
    }
}
