namespace ClipManager.Core.Services;

/// <summary>
/// Todos os caminhos do app ficam sob %LocalAppData%\ClipManager.
/// Nenhum outro arquivo monta caminho na mão.
/// </summary>
public sealed class AppPaths
{
    /// <summary>Raiz visível aos testes. <c>null</c> em produção.</summary>
    public AppPaths(string? root = null)
    {
        // Tests pass a root to isolate files; otherwise the per-user LocalApplicationData folder
        // is used.
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClipManager");

        DataDirectory = Path.Combine(Root, "Data");
        DatabasePath = Path.Combine(DataDirectory, "clipmanager.db");
        ImagesDirectory = Path.Combine(DataDirectory, "Images");
        ThumbnailsDirectory = Path.Combine(DataDirectory, "Thumbs");
        LogsDirectory = Path.Combine(Root, "Logs");
    }

    public string Root { get; }
    public string DataDirectory { get; }
    public string DatabasePath { get; }
    public string ImagesDirectory { get; }
    public string ThumbnailsDirectory { get; }
    public string LogsDirectory { get; }

    /// <summary>
    /// CreateDirectory does nothing if the folder exists, so this can run on every start; creating
    /// DataDirectory also covers Root.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ImagesDirectory);
        Directory.CreateDirectory(ThumbnailsDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
