using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClipManager.Core.Services;

namespace ClipManager.Windows;

/// <summary>
/// Adapta imagens do clipboard: alguns apps deixam o canal alfa zerado e, sem corrigir,
/// a imagem apareceria transparente.
/// </summary>
internal static class ClipboardImageFixer
{
    /// <summary>
    /// Devolve a mesma imagem quando o alfa é usado; quando o canal alfa não é usado, cria uma cópia
    /// com alfa 255 em todos os pixels. Imagens fora de Bgra32 passam inalteradas.
    /// </summary>
    public static BitmapSource Normalize(BitmapSource source)
    {
        if (source.Format != PixelFormats.Bgra32)
        {
            return source;
        }

        // Bgra32 is four bytes per pixel and the rows are copied tightly packed, so a 100x50 image
        // gives a stride of 400 and a buffer of 20,000 bytes.
        int stride = source.PixelWidth * 4;
        byte[] pixels = new byte[stride * source.PixelHeight];
        source.CopyPixels(pixels, stride, 0);
        if (!BgraPixels.HasUnusedAlpha(pixels))
        {
            return source;
        }

        BgraPixels.ForceOpaque(pixels);

        // A new bitmap is built from the patched buffer because the source is not modified; DPI is
        // carried over so the displayed size stays the same.
        BitmapSource fixedImage = BitmapSource.Create(
            source.PixelWidth, source.PixelHeight,
            source.DpiX, source.DpiY,
            PixelFormats.Bgra32, null,
            pixels, stride);
        // Freezing lets the image be read on threads other than the clipboard thread that created
        // it.
        fixedImage.Freeze();
        return fixedImage;
    }
}
