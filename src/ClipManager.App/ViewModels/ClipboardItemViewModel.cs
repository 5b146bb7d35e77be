using System.Windows.Media;
using ClipManager.App.Services;
using ClipManager.Core.Models;
using ClipManager.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClipManager.App.ViewModels;


public sealed partial class ClipboardItemViewModel : ObservableObject
{
    private readonly ThumbnailCache _thumbnails;
    private ClipboardItem _model;
    private readonly SynchronizationContext _ui;

    public ClipboardItemViewModel(ClipboardItem model, ThumbnailCache thumbnails)
    {
        _thumbnails = thumbnails;
        _model = model;
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public long Id => _model.Id;
    public ClipboardItemType Type => _model.Type;
    public bool IsImage => _model.Type == ClipboardItemType.Image;
    public bool IsText => !IsImage;
    public string TimeText => Formatters.ShortTime(_model.LastCopiedAt);
    public string? Title => string.IsNullOrWhiteSpace(_model.Title) ? null : _model.Title;
    public bool HasTitle => Title is not null;
    /// <summary>O texto foi editado na tela de edição (as cópias posteriores não o
    /// sobrescrevem). Mostrado como selo na lista.</summary>
    public bool IsEdited => _model.IsEdited;
    /// <summary>Item fixado: aparece na seção "Fixados" da Home.</summary>
    public bool IsPinned => _model.IsPinned;
    /// <summary>Item marcado como favorito (estrela).</summary>
    public bool IsFavorite => _model.IsFavorite;
    /// <summary>Nome da categoria à qual o item foi movido; null = sem categoria.</summary>
    public string? CategoryName => _model.CategoryName;
    public bool HasCategory => !string.IsNullOrEmpty(_model.CategoryName);
    public bool IsProtected => _model.IsPersistent;
    public string TypeText => _model.Type switch
    {
        ClipboardItemType.Image => "Imagem",
        ClipboardItemType.FileList => "Arquivos",
        _ => "Texto"
    };
    public string SizeText => Formatters.Size(_model.ContentSize);

    private ContentKind? _kind;

    /// <summary>
    /// The classification is cached until Update resets it. Non-text types are always Plain.
    /// </summary>
    public ContentKind Kind
        => _kind ??= _model.Type == ClipboardItemType.Text
            ? ContentClassifier.Classify(_model.PreviewText)
            : ContentKind.Plain;

    /// <summary>
    /// Ícone que ajuda a diferenciar o tipo de conteúdo na lista: arquivos, link,
    /// código ou texto comum.
    /// </summary>
    public string IconGlyph
        => _model.Type == ClipboardItemType.FileList ? "\uE838"
         : Kind switch
         {
             ContentKind.Url => "\uE71B",
             ContentKind.Code => "\uE715",
             _ => "\uE8A5" // "TextDocument"
         };

    private bool IsUrl => Kind == ContentKind.Url;

    public string PreviewDisplay
    {
        get
        {
            if (IsImage) return $"{_model.ImageWidth}×{_model.ImageHeight} px";
            var text = _model.PreviewText ?? "";
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // Only the first four lines are shown, each capped at 140 characters with an ellipsis.
            var firstLines = lines.Take(4).Select(l => l.Length > 140 ? l[..140] + "…" : l).ToList();

            // The preview is treated as cut off when it has more than four lines, or when it is at
            // least 400 characters and shorter than the stored content size.
            var truncated = lines.Length > 4 || (_model.ContentSize > text.Length && text.Length >= 400);
            return string.Join('\n', firstLines) + (truncated ? "\n…" : "");
        }
    }

    /// <summary>
    /// Texto com várias linhas ou com caracteres típicos de código ganha fonte
    /// monoespaçada na lista e no painel. Links ficam na fonte do app.
    /// </summary>
    public bool UseMonospace
        => IsText && !IsUrl
           && _model.PreviewText is { } text
           && (text.Contains('\n') || text.IndexOfAny(CodeShaped) >= 0);

    private static readonly char[] CodeShaped = ['{', '}', ';', '=', '(', ')'];

    /// <summary>
    /// This getter never blocks. On a cache miss it starts one load per path and returns null; the
    /// load later raises PropertyChanged so the binding reads again and hits the cache.
    /// </summary>
    public ImageSource? Thumbnail
    {
        get
        {
            var path = _model.ThumbnailPath;
            if (!IsImage || string.IsNullOrEmpty(path)) return null;

            var cached = _thumbnails.TryGetCached(path);
            if (cached is not null) return cached;

            // This guard stops every repeated read from starting another load for the same path
            // while one is pending.
            if (_thumbRequestedFor != path)
            {
                _thumbRequestedFor = path;
                _ = LoadThumbnailAsync(path);
            }

            return null;
        }
    }

    private string? _thumbRequestedFor;

    private async Task LoadThumbnailAsync(string path)
    {
        // ConfigureAwait(false) lets the load continue off the UI thread, so the notification is
        // posted back through _ui.
        var image = await _thumbnails.LoadAsync(path).ConfigureAwait(false);
        if (image is null) return;
        _ui.Post(_ => OnPropertyChanged(nameof(Thumbnail)), null);
    }

    public void Update(ClipboardItem model)
    {
        _model = model;
        _kind = null;
        // An empty name tells bindings that every property changed, since all of them derive from
        // _model.
        OnPropertyChanged(string.Empty);
    }
}
