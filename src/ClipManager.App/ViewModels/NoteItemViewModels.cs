using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ClipManager.App.Services;
using ClipManager.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClipManager.App.ViewModels;

/// <summary>Resolve uma cor em texto (hex) em brush, com cache (uma brush por cor).</summary>
public static class NoteBrushes
{
    /// <summary>
    /// Keys ignore case, so "#ff0000" and "#FF0000" share one brush; access goes through the lock
    /// because callers may run off the UI thread.
    /// </summary>
    private static readonly Dictionary<string, Brush> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static Brush FromHex(string hex)
    {
        // Normalizing before the lookup keeps differently written forms of the same colour on a
        // single cache entry.
        var c = NoteColors.Normalize(hex);
        lock (Cache)
        {
            if (Cache.TryGetValue(c, out var b)) return b;
            // ConvertFromString throws on text it cannot parse; nothing is added to the cache in
            // that case, so a bad colour throws again on every call.
            var s = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c));
            // Freezing makes the brush read-only and usable from any thread, which is what lets
            // one shared instance serve every view.
            s.Freeze();
            return Cache[c] = s;
        }
    }
}

/// <summary>Item da lista de pastas em "Mover para".</summary>
public sealed class FolderChoice : ObservableObject
{
    public const long NewFolderId = -1;

    public long Id { get; }
    public string Name { get; }
    public Brush? Brush { get; }
    public bool HasColor => Brush is not null;

    public FolderChoice(long id, string name, string? color)
    {
        Id = id;
        Name = name;
        Brush = color is null ? null : NoteBrushes.FromHex(color);
    }

    /// <summary>Comando que escolhe esta pasta.</summary>
    public ICommand? PickCommand { get; set; }
}

/// <summary>Pasta na lista de navegação, com edição e contagem.</summary>
public sealed partial class NoteFolderNavItemViewModel : ObservableObject
{
    private readonly NotesViewModel _owner;

    public long Id { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Brush))] private string _color;
    [ObservableProperty] private int _count;

    public Brush Brush => NoteBrushes.FromHex(Color);

    public NoteFolderNavItemViewModel(NotesViewModel owner, NoteFolder folder, int count)
    {
        _owner = owner;
        Id = folder.Id;
        _name = folder.Name;
        _color = folder.Color;
        _count = count;
        EditCommand = new AsyncRelayCommand(() => _owner.EditFolderAsync(this));
        DeleteCommand = new AsyncRelayCommand(() => _owner.DeleteFolderAsync(this));
    }

    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }

    public bool IsSelected
    {
        get => _owner.IsFolderSelected(Id);
        // Setting false does nothing; selection moves only when another folder is selected.
        set { if (value) _owner.SelectFolder(Id); }
    }

    public void RaiseSelectionChanged() => OnPropertyChanged(nameof(IsSelected));
}

/// <summary>Chip de tag na barra horizontal, com contagem.</summary>
public sealed class NoteTagChipViewModel : ObservableObject
{
    private NotesViewModel _owner;

    public string Tag { get; }
    public int Count { get; }
    public string Label => "#" + Tag;

    public NoteTagChipViewModel(NotesViewModel owner, string tag, int count)
    {
        _owner = owner;
        Tag = tag;
        Count = count;
    }

    public bool IsSelected
    {
        get => _owner.IsTagSelected(Tag);
        set
        {
            if (value) _owner.SelectTag(Tag);
            else if (_owner.IsTagSelected(Tag)) _owner.SelectTag(null);
        }
    }

    public void RaiseSelectionChanged() => OnPropertyChanged(nameof(IsSelected));
}

/// <summary>Card da nota na lista, com seleção e ações.</summary>
public sealed class NoteCardViewModel : ObservableObject
{
    private ThumbnailCache _thumbnails;
    private Note _model;
    private readonly SynchronizationContext _ui;
    private string? _thumbRequestedFor;

    public NoteCardViewModel(Note model, ThumbnailCache thumbnails)
    {
        _thumbnails = thumbnails;
        _model = model;
        // The context is captured at construction, so the card must be created on the UI thread
        // for thumbnail notifications to reach it; the fallback posts to the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public long Id => _model.Id;
    public bool IsImage => _model.Kind == NoteKind.Image;
    public bool IsPinned => _model.IsPinned;
    public bool IsFavorite => _model.IsFavorite;
    public bool IsTrashed => _model.IsDeleted;
    public long? FolderId => _model.FolderId;

    public string DisplayTitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_model.Title)) return _model.Title!;
            foreach (var l in _model.Body.Split('\n'))
            {
                var line = l.Trim().TrimStart('#', ' ');
                if (line.Length == 0) continue;
                // Example: a 75-character first line shows its first 60 characters plus "…".
                return line.Length > 60 ? line[..60] + "…" : line;
            }
            return IsImage ? "Imagem" : "Sem título";
        }
    }

    public string Preview
    {
        get
        {
            var lines = _model.Body.Replace("\r\n", "\n").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // Without a title, the first non-empty line is already the display title, so it is
            // dropped here to avoid showing it twice.
            if (string.IsNullOrWhiteSpace(_model.Title) && lines.Count > 0) lines.RemoveAt(0);
            var shown = lines.Take(3).Select(l => l.Length > 120 ? l[..120] + "…" : l);
            return string.Join('\n', shown);
        }
    }

    public bool HasPreview => Preview.Length > 0;

    public string? FolderName => _model.FolderName;
    public bool HasFolder => _model.FolderId is not null && _model.FolderName is not null;
    public Brush FolderBrush => NoteBrushes.FromHex(_model.FolderColor);

    public IReadOnlyList<string> Tags => _model.Tags;
    public bool HasTags => _model.Tags.Count > 0;
    public string TagsText => string.Join("  ", _model.Tags.Select(t => "#" + t));

    public string TimeText => Formatters.ShortTime(_model.UpdatedAt);
    public string DeletedText => _model.DeletedAt is { } d ? "Excluída em " + Formatters.DateTimeText(d) : "";

    public ImageSource? Thumbnail
    {
        get
        {
            var path = _model.ThumbnailPath;
            if (!IsImage || string.IsNullOrEmpty(path)) return null;
            var cached = _thumbnails.TryGetCached(path);
            if (cached is not null) return cached;
            // Remembering the requested path keeps repeated binding reads from starting a new load
            // each time; only a changed path starts another.
            if (_thumbRequestedFor != path)
            {
                _thumbRequestedFor = path;
                _ = LoadThumbnailAsync(path);
            }
            // Null is returned until the load finishes; the posted change notification makes the
            // binding read the property again and pick up the cached image.
            return null;
        }
    }

    private async Task LoadThumbnailAsync(string path)
    {
        // After ConfigureAwait(false) the code may run off the UI thread, so the notification is
        // posted back through the captured context.
        var src = await _thumbnails.LoadAsync(path).ConfigureAwait(false);
        if (src is not null)
            _ui.Post(_ => OnPropertyChanged(nameof(Thumbnail)), null);
    }

    public void Update(Note model)
    {
        _model = model;
        // An empty property name tells bindings that every property changed, since all of them
        // derive from the replaced model.
        OnPropertyChanged(string.Empty);
    }
}
