/*
 * Remembers one content hash for three seconds, so that a write the app made itself can be
 * recognized when it comes back. Each call to Expect replaces the earlier hash and restarts the
 * window.
 */
using ClipManager.Core.Abstractions;

namespace ClipManager.Core.Services;

/// <summary>Janela curta o bastante para nunca pegar a cópia do usuário logo depois.</summary>
public sealed class InternalWriteTracker : IInternalWriteTracker
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(3);

    private readonly TimeProvider _clock;
    private readonly object _gate;
    private string? _hash;
    private DateTimeOffset _expires;

    public InternalWriteTracker(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _gate = new object();
    }

    public void Expect(string contentHash)
    {
        lock (_gate)
        {
            _hash = contentHash;
            _expires = _clock.GetUtcNow() + Window;
        }
    }

    public bool IsExpected(string contentHash)
    {
        lock (_gate)
        {
            // A matching hash counts up to and including the expiry instant. Nothing clears it
            // after a match, so repeats inside the window also match.
            return _hash is not null && _hash == contentHash && _clock.GetUtcNow() <= _expires;
        }
    }
}
