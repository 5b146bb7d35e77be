namespace ClipManager.Core.Services;

/// <summary>
/// Pixels em Bgra32 (4 bytes por pixel, alpha no quarto byte). Alguns apps copiam imagens com o
/// alpha todo zerado, que apareceriam transparentes.
/// </summary>
public static class BgraPixels
{
    /// <summary>True quando todo byte de alpha é 0, ou seja, o canal não carrega informação.</summary>
    public static bool HasUnusedAlpha(byte[] bgra)
    {
        for (int i = 3; i < bgra.Length; i += 4)
        {
            if (bgra[i] != 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Torna todos os pixels opacos (alpha = 255), no próprio buffer.</summary>
    public static void ForceOpaque(byte[] bgra)
    {
        for (int i = 3; i < bgra.Length; i += 4)
        {
            bgra[i] = 255;
        }
    }
}
