using System.IO;
using System.Windows.Media.Imaging;

namespace ClipManager.App.Services;

public static class ImageEncoding
{
    /// <summary>JPEG para ".jpg"/".jpeg"; PNG para qualquer outra extensão.</summary>
    public static byte[] Encode(BitmapSource image, string extension)
    {
        // The extension is compared with its leading dot, as Path.GetExtension returns it,
        // ignoring case.
        BitmapEncoder encoder = extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? new JpegBitmapEncoder { QualityLevel = 90 }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Imagem congelada, pronta para a thread da interface.</summary>
    public static BitmapSource Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole image during EndInit, so the stream can be disposed when the
        // method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
