namespace ClipManager.Core.Abstractions;

/// <summary>Экспорт записи в Markdown-файл.</summary>
public interface IClipboardExportService
{
    /// <summary>
    /// Записывает запись с <paramref name="itemId"/> по пути
    /// <paramref name="path"/>.
    /// </summary>
    Task ExportAsync(long itemId, string path, CancellationToken ct = default);
}
