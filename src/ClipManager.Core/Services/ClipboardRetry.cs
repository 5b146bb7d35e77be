namespace ClipManager.Core.Services;

/// <summary>
/// O clipboard do Windows é compartilhado: outro processo pode segurar a abertura
/// por milissegundos e devolver um erro transitório. Quem precisa ler o texto
/// volta a tentar depois de um atraso curto.
/// </summary>
public static class ClipboardRetry
{
    /// <summary>
    /// Atrasos entre as tentativas — 370 ms no total.
    /// </summary>
    public static readonly TimeSpan[] DefaultDelays =
    [
        TimeSpan.FromMilliseconds(20),
        TimeSpan.FromMilliseconds(50),
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(200),
    ];

    /// <summary>
    /// Executa <paramref name="operation"/> e tenta de novo enquanto
    /// <paramref name="isTransient"/> reconhecer o erro, respeitando os atrasos e o
    /// cancelamento. Erro não transitório (ou esgotar as tentativas) propaga. A
    /// classificação fica com quem chama.
    /// </summary>
    public static async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        Func<Exception, bool> isTransient,
        IReadOnlyList<TimeSpan>? delays = null,
        CancellationToken ct = default)
    {
        delays ??= DefaultDelays;
        int attempt = 0;
        while (true)
        {
            try
            {
                return await operation(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (isTransient(ex) && attempt < delays.Count && !ct.IsCancellationRequested)
            {
                // A cancel during the wait throws OperationCanceledException instead of the
                // original error.
                await Task.Delay(delays[attempt], ct).ConfigureAwait(false);
                attempt++;
            }
        }
    }
}
