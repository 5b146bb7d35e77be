/*
 * Stores clipboard images as PNG files under the app's data directory and converts between the
 * relative paths kept in the database and full file paths. Each saved image gets one GUID file
 * name used under Images/ and again under Thumbs/ for a downscaled copy. Files are written through
 * WriteAtomic, and relative paths pass through ResolvePath, which refuses anything outside the
 * data directory. Decoding and encoding run on the thread pool through Task.Run.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using ClipManager.Core.Services;

namespace ClipManager.Data;

public sealed class ImageStorageService : IImageStorageService
{
    /// <summary>
    /// Limit, in pixels, for the longest side of a thumbnail; smaller images keep their size.
    /// </summary>
    private const int ThumbnailSize = 320;
    private readonly AppPaths _paths;

    public ImageStorageService(AppPaths paths) => this._paths = paths;

    public Task<StoredImage> SaveAsync(byte[] png, CancellationToken ct = default) => Task.Run(() =>
    {
        this._paths.EnsureCreated();

        // Lê as dimensões para gravar no banco.
        int width, height;
        // Only the first frame's size is read here, and the stream is disposed straight after.
        using (var source = new MemoryStream(png))
        {
            var frame = BitmapDecoder.Create(source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None).Frames[0];
            width = frame.PixelWidth;
            height = frame.PixelHeight;
        }

        var guid = Guid.NewGuid().ToString("N");
        var relativeImage = $"Images/{guid}.png";
        var relativeThumb = $"Thumbs/{guid}.png";

        // The full image is written before the thumbnail. If the thumbnail fails, the image is
        // deleted and the error rethrown, so no image is left without its pair.
        WriteAtomic(ResolvePath(relativeImage), png);
        try
        {
            WriteAtomic(ResolvePath(relativeThumb), CreateThumbnail(png, width, height));
        }
        catch
        {
            TryDelete(ResolvePath(relativeImage));
            throw;
        }

        // The recorded size is the byte length of the PNG as received.
        return new StoredImage(relativeImage, relativeThumb, width, height, png.Length);
    }, ct);

    /// <summary>
    /// Returns false when the file is missing or the pixel check reports nothing to change.
    /// Otherwise it rewrites the image and, when a thumbnail path is given, rebuilds the thumbnail
    /// from the corrected bytes.
    /// </summary>
    public Task<bool> MakeOpaqueIfTransparentAsync(string imagePath, string? thumbnailPath, CancellationToken ct = default) => Task.Run(() =>
    {
        var fullPath = ResolvePath(imagePath);
        if (!File.Exists(fullPath)) return false;

        BitmapSource frame;
        // The file is read fully into memory and decoded with OnLoad, so nothing holds it open
        // when WriteAtomic replaces it below.
        using (var stream = new MemoryStream(File.ReadAllBytes(fullPath)))
            frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];

        // Converting to Bgra32 fixes the layout at four bytes per pixel, which the stride
        // calculation below relies on.
        if (frame.Format != PixelFormats.Bgra32)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

        // Example: a 100 x 50 image has a stride of 400 bytes and a 20,000-byte buffer.
        var stride = frame.PixelWidth * 4;
        var pixels = new byte[stride * frame.PixelHeight];
        frame.CopyPixels(pixels, stride, 0);
        if (!BgraPixels.HasUnusedAlpha(pixels)) return false;

        // O alpha original não tinha informação.
        BgraPixels.ForceOpaque(pixels);

        // The image is rebuilt at 96 DPI from the modified buffer and then encoded again as PNG.
        var fixedFrame = BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, 96, 96,
            PixelFormats.Bgra32, null, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(fixedFrame));
        using var output = new MemoryStream();
        encoder.Save(output);
        var fixedBytes = output.ToArray();

        WriteAtomic(fullPath, fixedBytes);
        if (thumbnailPath is not null)
            WriteAtomic(ResolvePath(thumbnailPath), CreateThumbnail(fixedBytes, frame.PixelWidth, frame.PixelHeight));
        return true;
    }, ct);

    public Task<byte[]> ReadAsync(string relativePath, CancellationToken ct = default)
        => File.ReadAllBytesAsync(ResolvePath(relativePath), ct);

    public Task DeleteAsync(string? imagePath, string? thumbnailPath)
    {
        if (imagePath is not null) TryDelete(ResolvePath(imagePath));
        if (thumbnailPath is not null) TryDelete(ResolvePath(thumbnailPath));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example with data directory C:\Data: Images/a.png becomes C:\Data\Images\a.png, while
    /// ../x.png becomes C:\x.png, fails the prefix test and throws ArgumentException. The appended
    /// separator stops a sibling folder such as C:\DataOld from passing the test.
    /// </summary>
    public string ResolvePath(string relativePath)
    {
        var baseDir = Path.GetFullPath(this._paths.DataDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(baseDir, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Caminho fora da pasta de dados do ClipManager.", nameof(relativePath));
        return full;
    }

    public Task<int> CleanupOrphansAsync(IReadOnlySet<string> referencedRelativePaths, CancellationToken ct = default)
        => Task.Run(() =>
        {
            // Both sides are compared as full paths, ignoring case. A referenced path outside the
            // data directory makes ResolvePath throw, which ends the cleanup.
            var referenced = new HashSet<string>(
                referencedRelativePaths.Select(ResolvePath), StringComparer.OrdinalIgnoreCase);
            var removed = 0;
            foreach (var dir in new[] { this._paths.ImagesDirectory, this._paths.ThumbnailsDirectory })
            {
                if (!Directory.Exists(dir)) continue;
                // Only top-level files of the two folders are scanned. Any unreferenced file,
                // including a leftover .tmp, is removed once it is more than two minutes old.
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    ct.ThrowIfCancellationRequested();
                    if (referenced.Contains(Path.GetFullPath(file))) continue;
                    // Segurança: nunca apaga arquivo recente (poderia estar sendo gravado agora).
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromMinutes(2)) continue;
                    // Only files actually deleted are counted; locked or protected files are
                    // skipped.
                    if (TryDelete(file)) removed++;
                }
            }
            return removed;
        }, ct);

    public long GetUsedBytes()
    {
        long total = 0;
        foreach (var dir in new[] { this._paths.ImagesDirectory, this._paths.ThumbnailsDirectory })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                // Files that vanish or cannot be read during the scan are left out of the total
                // instead of failing it.
                try { total += new FileInfo(file).Length; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return total;
    }

    private static byte[] CreateThumbnail(byte[] png, int width, int height)
    {
        using var source = new MemoryStream(png);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = source;
        // Setting only one decode dimension keeps the aspect ratio: 1280 x 720 decodes to 320 x
        // 180, and 200 x 900 to about 71 x 320.
        if (Math.Max(width, height) > ThumbnailSize)
        {
            if (width >= height) bmp.DecodePixelWidth = ThumbnailSize;
            else bmp.DecodePixelHeight = ThumbnailSize;
        }
        bmp.EndInit();
        // OnLoad decodes the pixels during EndInit, so the frozen bitmap no longer needs the
        // source stream.
        bmp.Freeze();

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the target, so readers see either the old
    /// file or the complete new one, never a partial write.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Returns true only when the file existed and was deleted; I/O and permission errors give
    /// false.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try { if (File.Exists(path)) { File.Delete(path); return true; } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }
}
