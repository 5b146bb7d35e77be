namespace ClipManager.Core.Abstractions;

/// <summary>
/// Состояние захвата и контекст поиска по категории.
/// </summary>
public interface ICaptureState
{
    /// <summary>
    /// While paused, clipboard changes are not meant to be captured.
    /// </summary>
    bool IsPaused { get; set; }

    /// <summary>
    /// Какая категория сейчас «активна» для поиска и будущих копий. null —
    /// поиск глобальный.
    /// </summary>
    long? TargetCategoryId { get; set; }

    /// <summary>
    /// Raised when IsPaused or TargetCategoryId changes.
    /// </summary>
    event EventHandler Changed;
}
