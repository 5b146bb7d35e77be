/*
 * Stores settings as string values under string keys; GetAsync's result is nullable.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface ISettingsRepository
{
    Task<string?> GetAsync(string key, CancellationToken ct = default);
    Task SetAsync(string key, string value, CancellationToken ct = default);
}
