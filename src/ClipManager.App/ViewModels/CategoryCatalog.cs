using System.Collections.ObjectModel;
using System.Threading;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.ViewModels;

/// <summary>Snapshot observável de categorias + contagens. As categorias ficam em memória
/// (cabem em poucas dezenas), então as contagens são sempre exatas e nunca precisam de N
/// queries por cabeçalho.</summary>
public sealed class CategoryCatalog : IDisposable
{
    private readonly ICategoryService _service;
    private readonly ILogger<CategoryCatalog> _logger;
    private readonly SynchronizationContext _ui;

    public IReadOnlyList<Category> Categories { get; private set; } = [];
    public IReadOnlyDictionary<long, int> Counts { get; private set; } = new Dictionary<long, int>();

    /// <summary>Escolhas para "mover para categoria" (com "Sem categoria").</summary>
    public ObservableCollection<CategoryChoice> Choices { get; } =
        new() { new CategoryChoice(0, "Sem categoria") };

    /// <summary>Escolhas para o combo de filtro da barra (com "Histórico (padrão)").</summary>
    public ObservableCollection<CategoryChoice> TargetChoices { get; } =
        new() { new CategoryChoice(0, "Histórico (padrão)") };

    public CategoryCatalog(ICategoryService service, ILogger<CategoryCatalog> logger)
    {
        _service = service;
        _logger = logger;
        // The constructor runs on the UI thread, so its context is captured here; OnServiceChanged
        // may fire on any thread and posts back through it. Without a context, Post falls back to
        // the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        _service.Changed += OnServiceChanged;
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Returns null both for a null id and for an id not present in the current snapshot.
    /// </summary>
    public string? NameOf(long? id)
        => id is { } value ? Categories.FirstOrDefault(c => c.Id == value)?.Name : null;

    public async Task RefreshAsync()
    {
        try
        {
            // If either call throws, the previous Categories and Counts stay, the choice lists are
            // left as they were, and Changed is not raised.
            Categories = await _service.GetAllAsync();
            Counts = await _service.GetCountsAsync();

            Sync(Choices, noneLabel: "Sem categoria");
            Sync(TargetChoices, noneLabel: "Histórico (padrão)");

            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao carregar categorias");
        }
    }

    /// <summary>Ajusta a coleção ao conteúdo novo sem recriar os itens, para o combo não
    /// perder a seleção nem a posição do scroll quando o conteúdo não mudou.</summary>
    private void Sync(ObservableCollection<CategoryChoice> target, string noneLabel)
    {
        var desired = Categories
            .Select(c => (c.Id, c.Name))
            .Prepend((0L, noneLabel))
            .ToList();

        // Pass one removes ids no longer present, walking backwards so RemoveAt does not shift the
        // entries still to be checked.
        var allowed = desired.Select(d => d.Item1).ToHashSet();
        for (var i = target.Count - 1; i >= 0; i--)
            if (!allowed.Contains(target[i].Id))
                target.RemoveAt(i);

        // Pass two walks the desired order: a matching id at the same index is kept (replaced only
        // on rename), otherwise the entry is inserted. Id 0 always stays first, e.g. [0, 5] plus
        // new category 3 becomes [0, 5, 3] if the service returns 5 before 3. An id that moved
        // earlier is inserted again, so its old entry ends up past the desired count and is
        // trimmed from the end.
        for (var i = 0; i < desired.Count; i++)
        {
            var (id, name) = desired[i];
            if (i < target.Count && target[i].Id == id)
            {
                if (target[i].Name != name) target[i] = new CategoryChoice(id, name);
            }
            else target.Insert(i, new CategoryChoice(id, name));
        }
        while (target.Count > desired.Count)
            target.RemoveAt(target.Count - 1);
    }

    /// <summary>
    /// The service can raise Changed from a background thread, so the refresh is marshalled to the
    /// captured context before it touches the observable collections.
    /// </summary>
    private void OnServiceChanged(object? sender, EventArgs e)
        => _ui.Post(async _ => await RefreshAsync(), null);

    public void Dispose() => _service.Changed -= OnServiceChanged;
}
