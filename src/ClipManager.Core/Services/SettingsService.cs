/*
 * Keeps the current AppSettings in memory, stored in the repository as JSON under a single key.
 * Until InitializeAsync runs, Current is a default instance. SaveAsync writes first and only then
 * swaps the in-memory copy and raises Changed.
 */
using System.Text.Json;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClipManager.Core.Services;

public sealed class SettingsService : ISettingsService
{
    private readonly ISettingsRepository _repository;
    private readonly ILogger<SettingsService> _logger;
    private volatile AppSettings _current = new();

    private const string Key = "app";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public SettingsService(ISettingsRepository repository, ILogger<SettingsService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public AppSettings Current => _current;

    public event EventHandler? Changed;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            string? raw = await _repository.GetAsync(Key, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // A stored JSON null deserializes to null and falls back to defaults. A missing or
                // blank value leaves the current instance unchanged.
                _current = JsonSerializer.Deserialize<AppSettings>(raw, Json) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including malformed JSON, is logged and replaced by defaults instead of
            // being thrown to the caller.
            _logger.LogError(ex, "Falha ao carregar configurações; usando padrão");
            _current = new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken ct = default)
    {
        string json = JsonSerializer.Serialize(settings, Json);
        // If the write throws, Current and listeners are left untouched, because the swap and the
        // event come after it.
        await _repository.SetAsync(Key, json, ct).ConfigureAwait(false);
        _current = settings;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
