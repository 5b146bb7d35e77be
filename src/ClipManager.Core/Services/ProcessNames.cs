namespace ClipManager.Core.Services;

/// <summary>
/// Nomes de processo — o nome de exclusão é digitado à mão ("winword", "WINWORD",
/// "winword.exe"), então a correspondência tem de fechar as variantes.
/// </summary>
public static class ProcessNames
{
    /// <summary>
    /// Só o nome do arquivo, sem pasta e sem aspas. Texto vazio vira <c>null</c>.
    /// </summary>
    public static string? Normalize(string? text)
    {
        // Surrounding spaces and quotes are stripped, so a pasted "\"C:\\Apps\\winword.exe\""
        // reduces to "winword.exe".
        string? name = text?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        name = Path.GetFileName(name);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Extension and case are ignored, so "WINWORD" and "winword.exe" match.
    /// </summary>
    public static bool AreSame(string a, string b) =>
        string.Equals(Path.GetFileNameWithoutExtension(a), Path.GetFileNameWithoutExtension(b), StringComparison.OrdinalIgnoreCase);
}
