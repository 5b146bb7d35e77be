using System.Collections.Concurrent;
using System.Windows.Media;
using ClipManager.Core.Abstractions;

namespace ClipManager.App.Services;

/// <summary>Miniaturas decodificadas uma vez e compartilhadas pelas listas (congeladas, usáveis de qualquer thread).</summary>
public sealed class ThumbnailCache
{
    private readonly IImageStorageService _images;
    private readonly ConcurrentDictionary<string, ImageSource> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ThumbnailCache(IImageStorageService images) => _images = images;

    public ImageSource? TryGetCached(string relativePath) => _cache.GetValueOrDefault(relativePath);

    /// <summary>Null quando o arquivo não pode ser lido ou decodificado.</summary>
    public async Task<ImageSource?> LoadAsync(string relativePath)
    {
        if (TryGetCached(relativePath) is { } cached)
        {
            return cached;
        }
        try
        {
            var bytes = await _images.ReadAsync(relativePath).ConfigureAwait(false);
            return _cache[relativePath] = ImageEncoding.Decode(bytes);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
