/*
 * Classifies one clipboard snapshot into a CaptureOutcome and writes to history only for the last
 * two outcomes. HandleAsync first runs its skip checks in a fixed order. It then asks the history
 * service to bump an existing item with the same hash into the current target category. Only when
 * that lookup returns null does it build a new ClipboardItem, storing image bytes through the
 * image storage service beforehand. One content hash, computed up front, serves both the
 * internal-write check and the duplicate lookup.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

namespace ClipManager.Core.Services;

/// <summary>
/// Decide o destino de uma leitura do clipboard, nas regras da ordem de <see cref="CaptureOutcome"/>:
/// pausa, escrita do próprio app, exclusão pelo dono, app ignorado, tipo, conteúdo vazio,
/// duplicata (sobe ao topo) e, por fim, item novo.
/// </summary>
public sealed class ClipboardCaptureService : IClipboardCaptureService
{
    private readonly ICaptureState _state;
    private readonly IInternalWriteTracker _internalWrites;
    private readonly ISettingsService _settings;
    private readonly IClipboardHistoryService _history;
    private readonly IImageStorageService _images;

    public ClipboardCaptureService(
        ICaptureState state,
        IInternalWriteTracker internalWrites,
        ISettingsService settings,
        IClipboardHistoryService history,
        IImageStorageService images)
    {
        _state = state;
        _internalWrites = internalWrites;
        _settings = settings;
        _history = history;
        _images = images;
    }

    public async Task<CaptureOutcome> HandleAsync(ClipboardSnapshot snapshot, CancellationToken ct = default)
    {
        if (_state.IsPaused)
        {
            return CaptureOutcome.SkippedPaused;
        }

        var isImage = snapshot.Type == ClipboardItemType.Image;
        // An image has content only if its PNG byte array is non-empty; any other type, FileList
        // and Unknown included, is judged by its Text.
        var hasContent = isImage ? snapshot.ImagePng is { Length: > 0 } : !string.IsNullOrEmpty(snapshot.Text);
        // The hash is computed before the skip checks because the internal-write tracker matches
        // by hash; with no content it stays null, which later yields SkippedEmpty.
        string? hash = !hasContent ? null
            : isImage ? ContentHasher.HashBytes(snapshot.ImagePng) : ContentHasher.HashText(snapshot.Text!);

        // A snapshot with no content can still be skipped here through the IsOwnWrite flag,
        // because the tracker is consulted only when a hash exists.
        if (snapshot.IsOwnWrite || (hash is not null && _internalWrites.IsExpected(hash)))
        {
            return CaptureOutcome.SkippedInternalWrite;
        }

        if (snapshot.IsExcludedByOwner)
        {
            return CaptureOutcome.SkippedExcludedByOwner;
        }

        var process = snapshot.Source.ProcessName;
        // An empty process name skips the ignored-apps lookup entirely, and names are compared
        // through ProcessNames.AreSame rather than plain equality.
        if (!string.IsNullOrEmpty(process) && _settings.Current.IgnoredApps.Any(app => ProcessNames.AreSame(app, process)))
        {
            return CaptureOutcome.SkippedIgnoredApp;
        }

        // Unknown is rejected only after the source checks, so an own write or an ignored app of
        // unknown type reports that reason instead.
        if (snapshot.Type == ClipboardItemType.Unknown)
        {
            return CaptureOutcome.SkippedUnsupported;
        }

        // Reached only by Text, FileList or Image snapshots that have no content.
        if (hash is null)
        {
            return CaptureOutcome.SkippedEmpty;
        }

        var target = _state.TargetCategoryId;
        // A non-null result means an item with this hash already existed and was handled with the
        // current target category; no new row or image file is created.
        if (await _history.TouchExistingAsync(hash, target, ct).ConfigureAwait(false) is not null)
        {
            return CaptureOutcome.MovedToTop;
        }

        ClipboardItem item = new()
        {
            Type = snapshot.Type,
            ContentHash = hash,
            CategoryId = target,
            SourceApplication = snapshot.Source.Application,
            SourceProcess = snapshot.Source.ProcessName,
            SourceProcessPath = snapshot.Source.ProcessPath,
            SourceWindowTitle = snapshot.Source.WindowTitle,
        };

        if (isImage)
        {
            // The image is stored before the item is added, so the item can carry the stored paths
            // and dimensions; ContentSize comes from the storage result.
            var stored = await _images.SaveAsync(snapshot.ImagePng!, ct).ConfigureAwait(false);
            item.ImagePath = stored.ImagePath;
            item.ThumbnailPath = stored.ThumbnailPath;
            item.ImageWidth = stored.Width;
            item.ImageHeight = stored.Height;
            item.ContentSize = stored.Size;
            item.MimeType = "image/png";
        }
        else
        {
            var text = snapshot.Text!;
            item.TextContent = text;
            // File lists keep their raw text but build their preview through FileListFormat.
            // ContentSize counts UTF-8 bytes, not characters: "ação" is 4 characters but 6 bytes.
            item.PreviewText = snapshot.Type == ClipboardItemType.FileList
                ? FileListFormat.BuildPreview(FileListFormat.Split(text))
                : ContentHasher.BuildPreview(text);
            item.ContentSize = System.Text.Encoding.UTF8.GetByteCount(text);
        }

        await _history.AddAsync(item, ct).ConfigureAwait(false);
        return CaptureOutcome.Added;
    }
}
