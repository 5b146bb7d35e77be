/*
 * Holds the capture pause flag and the target category so that any thread can read them. Each
 * setter raises Changed only when the stored value actually differs, and the target is kept
 * internally as 0 when there is no category.
 */
using ClipManager.Core.Abstractions;

namespace ClipManager.Core.Services;

/// <summary>Estado da captura compartilhado entre threads: pausa e categoria de destino.</summary>
public sealed class CaptureState : ICaptureState
{
    private volatile bool _paused;

    /// <summary>0 = nenhuma categoria de destino.</summary>
    private long _target;

    public event EventHandler? Changed;

    public bool IsPaused
    {
        get => _paused;
        set
        {
            if (_paused == value)
            {
                return;
            }
            _paused = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public long? TargetCategoryId
    {
        get
        {
            long target = Interlocked.Read(ref _target);
            return target != 0 ? target : null;
        }
        set
        {
            long target = value ?? 0;
            // Exchange stores the new value and returns the previous one. Setting the same id, or
            // null over null, therefore returns early without raising Changed.
            if (Interlocked.Exchange(ref _target, target) == target)
            {
                return;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
