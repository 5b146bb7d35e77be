/*
 * Walks the image paths the clipboard repository reports as referenced and asks the image storage
 * service to rewrite each one, together with its matching thumbnail. Control flows from the
 * settings marker check, through the per-file loop, to writing the marker, so later calls return 0
 * at once.
 */
using System.Diagnostics;
using ClipManager.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace ClipManager.Data;

/// <summary>
/// Passe executado uma única vez: torna opacas (alpha = 255) as imagens PNG ainda referenciadas
/// pelo app cujo canal alpha não é usado, regravando também a miniatura. Um marcador nas
/// configurações impede que o passe seja repetido.
/// </summary>
public sealed class ImageRepairService
{
    /// <summary>
    /// A stored value of "done" skips the pass; any other value, or no row, lets it run.
    /// </summary>
    public const string MarkerKey = "migration.opaque-images.v1";

    private readonly IClipboardRepository _repository;
    private readonly IImageStorageService _images;
    private readonly ISettingsRepository _settings;
    private readonly ILogger<ImageRepairService> _logger;

    public ImageRepairService(
        IClipboardRepository repository,
        IImageStorageService images,
        ISettingsRepository settings,
        ILogger<ImageRepairService> logger)
    {
        this._repository = repository;
        this._images = images;
        this._settings = settings;
        this._logger = logger;
    }

    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        if (await this._settings.GetAsync(MarkerKey, ct).ConfigureAwait(false) == "done")
            return 0;

        var timer = Stopwatch.StartNew();
        var referenced = await this._repository.GetReferencedImageFilesAsync(ct).ConfigureAwait(false);
        var repaired = 0;

        // The prefix test ignores case, and because the prefix has the same length either way, the
        // Substring below still cuts it cleanly.
        foreach (var image in referenced.Where(p => p.StartsWith("Images/", StringComparison.OrdinalIgnoreCase)))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Example: Images/ab12.png pairs with Thumbs/ab12.png, matching how SaveAsync
                // names the two files.
                var thumb = "Thumbs/" + image.Substring("Images/".Length);
                if (await this._images.MakeOpaqueIfTransparentAsync(image, thumb, ct).ConfigureAwait(false))
                    repaired++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                this._logger.LogWarning(ex, "Não foi possível verificar uma imagem na migração");
            }
        }

        // The marker is written even when some files failed, so those files are not retried.
        await this._settings.SetAsync(MarkerKey, "done", ct).ConfigureAwait(false);
        this._logger.LogInformation("Migração de imagens transparentes: {Repaired} consertada(s) em {Ms} ms",
            repaired, timer.ElapsedMilliseconds);
        return repaired;
    }
}
