using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace GalteVan.Core.DataProviders.Hyperliquid;

/// <summary>
/// The QR code a wallet scans to open a WalletConnect session, as an image: black modules on
/// white, with the quiet zone around them.
/// </summary>
public static class WalletConnectQrCode
{
    /// <summary>
    /// Each module of the code is pixelsPerModule pixels square.
    /// </summary>
    public static ImageSource CreateImageSource(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text ?? string.Empty, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        int size = modules.Count * pixelsPerModule;
        var pixels = new byte[size * size];
        for (int y = 0; y < size; y++)
        {
            var row = modules[y / pixelsPerModule];
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = row[x / pixelsPerModule] ? (byte)0 : (byte)255;
        }

        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        bitmap.Freeze();
        return bitmap;
    }
}
