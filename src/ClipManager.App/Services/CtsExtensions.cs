namespace ClipManager.App.Services;

public static class CtsExtensions
{
    /// <summary>Cancela e descarta a fonte anterior e devolve uma nova, já guardada em <paramref name="cts"/>.</summary>
    public static CancellationTokenSource Renew(ref CancellationTokenSource? cts)
    {
        CancelAndDispose(ref cts);
        cts = new CancellationTokenSource();
        return cts;
    }

    public static void CancelAndDispose(ref CancellationTokenSource? cts)
    {
        var old = cts;
        cts = null;
        if (old is null)
        {
            return;
        }
        old.Cancel();
        old.Dispose();
    }
}
