/*
 * Drives the details panel for one clipboard history item. LoadAsync fetches the item by id, fills
 * the bound display fields, rebuilds InfoLines and, for images, decodes the full image off the UI
 * thread. A version counter shared by LoadAsync and LoadImageAsync drops results from loads
 * overtaken by a newer selection. A _loading flag mutes the title and category change handlers
 * while fields are filled, so only user changes reach ItemActions. Commands forward the current
 * ItemId to ItemActions, PreviewService or the history service and do nothing while no item is
 * loaded.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClipManager.App.Services;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using ClipManager.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.ViewModels;

/// <summary>
/// Painel de detalhes à direita da janela: abas Conteúdo/Detalhes, preview
/// completo (imagem ou texto), metadados do item e ações (fixar, favoritar,
/// copiar, abrir prévia, colar, excluir). Carrega o item sob demanda quando a
/// seleção muda.
/// </summary>
public sealed partial class ItemDetailsViewModel : ObservableObject
{
    private readonly IClipboardHistoryService _history;
    private readonly IImageStorageService _images;
    private readonly ItemActions _actions;
    private readonly CategoryCatalog _catalog;
    private readonly PreviewService _preview;
    private readonly ILogger<ItemDetailsViewModel> _logger;

    public ItemDetailsViewModel(IClipboardHistoryService history, IImageStorageService images, ItemActions actions, CategoryCatalog catalog, PreviewService preview, ILogger<ItemDetailsViewModel> logger)
    {
        _history = history;
        _images = images;
        _actions = actions;
        _catalog = catalog;
        _preview = preview;
        _logger = logger;
        InfoLines = new ObservableCollection<InfoLine>();
    }

    /// <summary>
    /// The last loaded item. IsText, IsImage, IsTrashed and similar flags read it, but it raises no
    /// notification itself, so every assignment is followed by explicit OnPropertyChanged calls.
    /// </summary>
    private ClipboardItem? _item;
    /// <summary>
    /// Incremented by every LoadAsync call. A load whose captured version no longer matches has
    /// been superseded and drops its result. For example, load A takes 1 and load B takes 2; when
    /// A's read finishes, 1 != 2 and A returns without touching the panel.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// True while LoadAsync copies stored values into TitleEdit and SelectedCategoryId, so their
    /// change handlers do not write those values back as user edits.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The flags named here also depend on _item. _item can change while ItemId keeps the same
    /// value, so LoadAsync and Clear raise them again explicitly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasItem), nameof(IsText), nameof(IsImage), nameof(IsTrashed), nameof(CanEdit))]
    private long? _itemId;

    [ObservableProperty]
    private DetailsTab _selectedTab;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _titleEdit = "";

    /// <summary>
    /// 0 means "no category". LoadAsync maps a null CategoryId to 0, and
    /// OnSelectedCategoryIdChanged maps 0 back to null.
    /// </summary>
    [ObservableProperty]
    private long _selectedCategoryId;

    [ObservableProperty]
    private bool _isPinned;

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    private string _dateText = "";

    [ObservableProperty]
    private string _typeText = "";

    [ObservableProperty]
    private string _sourceApplication = "—";

    [ObservableProperty]
    private string _processText = "—";

    [ObservableProperty]
    private string _sizeText = "";

    [ObservableProperty]
    private string _rawText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    private bool _isEditing;

    [ObservableProperty]
    private string _editText = "";

    [ObservableProperty]
    private ImageSource? _fullImage;

    [ObservableProperty]
    private bool _fitImage = true;

    /// <summary>
    /// The formatted LastCopiedAt, shown when the item has no title. OnTitleEditChanged treats a
    /// typed title equal to it as "no title".
    /// </summary>
    private string _defaultTitle = "";

    /// <summary>Linhas da aba Detalhes, montadas a cada item carregado.</summary>
    public ObservableCollection<InfoLine> InfoLines { get; }

    /// <summary>Opções do seletor de categoria da aba Conteúdo.</summary>
    public ObservableCollection<CategoryChoice> CategoryChoices => _catalog.Choices;

    /// <summary>
    /// Pede que a janela abra o modo de edição do título (aba Detalhes ativa).
    /// </summary>
    public event EventHandler? TitleEditRequested;

    /// <summary>
    /// Selects the Details tab before raising TitleEditRequested, so handlers run with that tab
    /// already active.
    /// </summary>
    public void RequestTitleEdit()
    {
        SelectedTab = DetailsTab.Details;
        TitleEditRequested?.Invoke(this, EventArgs.Empty);
    }

    public bool HasItem => ItemId != null;

    public bool IsText => _item?.Type == ClipboardItemType.Text;

    public bool HasTextContent =>
        _item?.Type == ClipboardItemType.Text || _item?.Type == ClipboardItemType.FileList;

    private ContextAction? _contextAction;

    public string ContextActionLabel => _contextAction?.Label ?? "";

    public bool HasContextAction => _contextAction != null;

    public bool IsImage => _item?.Type == ClipboardItemType.Image;

    public bool IsTrashed => _item?.IsDeleted == true;

    /// <summary>Só itens de texto vivos podem ser editados.</summary>
    public bool CanEdit => IsText && !IsTrashed && !IsEditing;

    /// <summary>Carrega o item da seleção; null limpa o painel.</summary>
    public async Task LoadAsync(long? id)
    {
        // The version is taken before the first await so that a later call can invalidate this
        // one.
        var version = ++_loadVersion;
        if (id == null)
        {
            Clear();
            return;
        }

        // Moving to another item leaves edit mode. Reloading the same id keeps it, and
        // preserveEdit below relies on that.
        if (id != ItemId) IsEditing = false;

        ClipboardItem? item;
        try
        {
            item = await _history.GetAsync(id.Value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao carregar detalhes do item {Id}", id);
            // After a failed read the panel keeps showing whatever it showed before.
            return;
        }

        if (version != _loadVersion) return; // seleção mudou durante a leitura.
        if (item == null)
        {
            Clear();
            return;
        }

        // Atualizar um item enquanto o usuário edita seu texto (por exemplo,
        // uma cópia do próprio item no monitor do clipboard) não pode desfazer
        // a edição em curso.
        bool preserveEdit = IsEditing && ItemId == item.Id;

        // ItemId may be unchanged when the same item is reloaded, so the dependent flags are
        // raised by hand.
        _item = item;
        ItemId = item.Id;
        OnPropertyChanged(nameof(IsText));
        OnPropertyChanged(nameof(IsImage));
        OnPropertyChanged(nameof(IsTrashed));
        OnPropertyChanged(nameof(CanEdit));

        // From here until _loading is reset, changes to TitleEdit and SelectedCategoryId are
        // treated as loading, not as user edits.
        _loading = true;
        _defaultTitle = Formatters.DateTimeText(item.LastCopiedAt);
        Title = string.IsNullOrWhiteSpace(item.Title) ? _defaultTitle : item.Title;
        TitleEdit = Title;
        SelectedCategoryId = item.CategoryId ?? 0;
        IsPinned = item.IsPinned;
        IsFavorite = item.IsFavorite;
        _loading = false;
        // PinText and FavoriteText are computed from IsPinned and IsFavorite and have no
        // notification of their own.
        OnPropertyChanged(nameof(PinText));
        OnPropertyChanged(nameof(FavoriteText));

        DateText = Formatters.DateTimeText(item.LastCopiedAt);
        TypeText = item.Type switch
        {
            ClipboardItemType.Image => "Imagem",
            ClipboardItemType.FileList => "Lista de arquivos",
            _ => "Texto"
        };
        // Items in the trash get no context action. The label, the visibility flag and
        // HasTextContent are refreshed together.
        _contextAction = item.IsDeleted ? null : ContextActions.For(item.Type, item.TextContent); OnPropertyChanged(nameof(ContextActionLabel)); OnPropertyChanged(nameof(HasContextAction)); OnPropertyChanged(nameof(HasTextContent));

        SourceApplication = item.SourceApplication ?? "—";
        ProcessText = item.SourceProcess ?? "—";
        SizeText = Formatters.Size(item.ContentSize);

        // Only text and file lists get a raw view. Other types get an empty string, so text from
        // the previous item does not stay on screen.
        RawText = item.Type is ClipboardItemType.Text or ClipboardItemType.FileList
            ? VisualizeWhitespace(item.TextContent ?? "")
            : "";
        // While the user is editing this same item, the stored text does not overwrite their
        // draft.
        if (!preserveEdit)
            EditText = item.TextContent ?? "";

        BuildInfo(item);
        EditCommand.NotifyCanExecuteChanged();

        // The old image is cleared first so it is not shown for the new item while the new one
        // decodes.
        FullImage = null;
        if (item.Type == ClipboardItemType.Image && item.ImagePath != null)
            await LoadImageAsync(item.ImagePath, version);
    }

    /// <summary>
    /// Reads the bytes, then decodes them on the thread pool. OnLoad makes EndInit read the whole
    /// stream, so disposing the MemoryStream afterwards is fine. Freeze lets the bitmap be used
    /// from the UI thread. The version check keeps a slow decode from replacing a newer item's
    /// image. On failure FullImage stays null.
    /// </summary>
    private async Task LoadImageAsync(string relativePath, int version)
    {
        try
        {
            byte[] bytes = await _images.ReadAsync(relativePath);
            BitmapImage image = await Task.Run(() =>
            {
                using var stream = new MemoryStream(bytes);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            });
            if (version == _loadVersion)
                FullImage = image;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao carregar imagem completa");
        }
    }

    /// <summary>
    /// Resets only the item, id, edit mode, image, context action and info lines. Text fields such
    /// as Title, DateText and RawText keep their last values.
    /// </summary>
    private void Clear()
    {
        _item = null;
        _contextAction = null;
        OnPropertyChanged(nameof(HasContextAction));
        OnPropertyChanged(nameof(ContextActionLabel));
        OnPropertyChanged(nameof(HasTextContent));
        ItemId = null;
        IsEditing = false;
        FullImage = null;
        InfoLines.Clear();
        OnPropertyChanged(nameof(IsText));
        OnPropertyChanged(nameof(IsImage));
        OnPropertyChanged(nameof(IsTrashed));
        OnPropertyChanged(nameof(CanEdit));
        EditCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds the Details tab from scratch. Add drops null or empty values, so an absent
    /// MimeType, window title or process path produces no line.
    /// </summary>
    private void BuildInfo(ClipboardItem item)
    {
        InfoLines.Clear();
        Add("ID", item.Id.ToString());
        Add("Tamanho exato", Formatters.BytesExact(item.ContentSize));

        if (item.Type == ClipboardItemType.Image)
        {
            Add("Dimensões", $"{item.ImageWidth} × {item.ImageHeight} px");
            Add("Formato", item.MimeType);
        }
        else if (item.Type == ClipboardItemType.FileList)
        {
            Add("Itens na lista", FileListFormat.Split(item.TextContent).Count.ToString("N0"));
        }
        else
        {
            string text = item.TextContent ?? "";
            Add("Caracteres", text.Length.ToString("N0"));
            // Counts '\n' plus one. "a\nb" gives 2, empty text gives 1, and a trailing newline
            // adds an extra line.
            Add("Linhas", (text.Count(c => c == '\n') + 1).ToString("N0"));
            Add("Codificação", "Texto (UTF-8)");
            if (item.IsEdited) Add("Edição", "Texto editado pelo usuário");
        }

        Add("Copiado em", Formatters.DateTimeText(item.LastCopiedAt));
        Add("Criado em", Formatters.DateTimeText(item.CreatedAt));
        Add("Atualizado em", Formatters.DateTimeText(item.UpdatedAt));
        Add("Usos", item.UseCount.ToString());
        if (item.LastUsedAt is { } used)
            Add("Último uso", Formatters.DateTimeText(used));
        Add("Janela de origem", item.SourceWindowTitle);
        Add("Caminho do processo", item.SourceProcessPath);
        // Shows only the first 16 characters of the hash followed by an ellipsis. Hashes of 16
        // characters or fewer are shown whole.
        Add("Hash (SHA-256)", item.ContentHash.Length > 16
            ? item.ContentHash[..16] + "…"
            : item.ContentHash);
        if (item.IsDeleted && item.DeletedAt is { } del)
            Add("Na lixeira desde", Formatters.DateTimeText(del));
    }

    private void Add(string label, string value)
    {
        if (!string.IsNullOrEmpty(value))
            InfoLines.Add(new InfoLine(label, value));
    }

    /// <summary>
    /// Torna visíveis espaços em branco e quebras de linha no texto bruto da
    /// aba Conteúdo.
    /// </summary>
    private static string VisualizeWhitespace(string text)
    {
        // Each CRLF becomes visible markers followed by a real '\n', so line breaks survive. For
        // example, "a\tb\r\nc" becomes "a→b␍␊\nc". A lone '\n' and plain spaces are left
        // unchanged.
        return text.Replace("\r\n", "␍␊\n").Replace("\t", "→");
    }

    public string PinText => IsPinned ? "Desafixar" : "Fixar";
    public string FavoriteText => IsFavorite ? "Desfavoritar" : "Favoritar";

    /// <summary>
    /// The toggle commands send the negation of the currently shown state. They do not change
    /// IsPinned or IsFavorite themselves.
    /// </summary>
    [RelayCommand]
    private Task TogglePinAsync() => ItemId is { } id ? _actions.SetPinnedAsync(id, !IsPinned) : Task.CompletedTask;

    [RelayCommand]
    private Task ToggleFavoriteAsync() => ItemId is { } id ? _actions.SetFavoriteAsync(id, !IsFavorite) : Task.CompletedTask;

    [RelayCommand]
    private void EditTitle() => RequestTitleEdit();

    [RelayCommand]
    private Task CopyAsync() => ItemId is { } id ? _actions.CopyAsync(id) : Task.CompletedTask;

    [RelayCommand]
    private Task OpenPreviewAsync() => ItemId is { } id ? _preview.OpenAsync(id) : Task.CompletedTask;

    [RelayCommand]
    private Task UseAsync() => ItemId is { } id ? _actions.UseAsync(id) : Task.CompletedTask;

    [RelayCommand]
    private Task RunContextActionAsync() => ItemId is { } id ? _actions.RunContextActionAsync(id) : Task.CompletedTask;

    [RelayCommand]
    private Task ExportAsync() => ItemId is { } id ? _actions.ExportAsync(id, null) : Task.CompletedTask;

    [RelayCommand]
    private Task PasteAsync() => ItemId is { } id ? _actions.PasteAsync(id, true) : Task.CompletedTask;

    [RelayCommand]
    private Task DeleteAsync() => ItemId is { } id ? _actions.DeleteAsync(id) : Task.CompletedTask;

    [RelayCommand]
    private Task RestoreAsync() => ItemId is { } id ? _actions.RestoreAsync(id) : Task.CompletedTask;

    [RelayCommand]
    private Task DeleteForeverAsync() => ItemId is { } id ? _actions.DeleteForeverAsync(id) : Task.CompletedTask;

    /// <summary>
    /// Enabled only through CanEdit, which covers live text items outside edit mode. It starts the
    /// draft from the stored text.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Edit()
    {
        EditText = _item?.TextContent ?? "";
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Discards the draft by restoring the stored text.
        EditText = _item?.TextContent ?? "";
        IsEditing = false;
    }

    [RelayCommand]
    private async Task SaveEditAsync()
    {
        // Blank drafts are ignored and edit mode stays on. The text is written only when it
        // differs from the stored text. IsEditing is cleared before reloading, so preserveEdit is
        // false there and EditText takes the saved value. If the update throws, the error is
        // logged and edit mode stays on.
        if (ItemId is not { } id || !IsEditing || string.IsNullOrWhiteSpace(EditText)) return;
        try
        {
            if (EditText != (_item?.TextContent ?? ""))
                await _history.UpdateTextAsync(id, EditText);
            IsEditing = false;
            await LoadAsync(id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao salvar a edição do item {Id}", id);
        }
    }

    /// <summary>
    /// Trims the input. An empty value, or one equal to the default date title, becomes null, which
    /// means "no title". For example, "  Notes " is saved as "Notes". If the result matches the
    /// stored title, nothing is sent. The save is not awaited, and _item.Title is not updated here.
    /// </summary>
    partial void OnTitleEditChanged(string value)
    {
        if (_loading || ItemId is not { } id || _item == null) return;
        var trimmed = value.Trim();
        string? newTitle = trimmed.Length == 0 || trimmed == _defaultTitle ? null : trimmed;
        string? current = string.IsNullOrWhiteSpace(_item.Title) ? null : _item.Title;
        if (newTitle == current) return; // normalização do valor exibido: nada a fazer.
        _ = _actions.SetTitleAsync(id, newTitle);
    }

    /// <summary>
    /// Looks up the chosen category's name in the catalog and sends null for id 0. Like the title,
    /// the save is started and not awaited.
    /// </summary>
    partial void OnSelectedCategoryIdChanged(long value)
    {
        if (_loading || ItemId is not { } id) return;
        string? name = _catalog.Choices.FirstOrDefault(c => c.Id == value)?.Name;
        _ = _actions.SetCategoryAsync(id, value != 0 ? value : null, name);
    }

    /// <summary>Entrar/sair do modo de edição deve revalidar o comando.</summary>
    partial void OnIsEditingChanged(bool value) => EditCommand.NotifyCanExecuteChanged();
}
