using ClipManager.Core.Models;

namespace ClipManager.Core.Services;

/// <summary>The contextual caption offered for a row.</summary>
public sealed record ContextAction(ContextActionKind Kind, string Label, string Payload);

/// <summary>
/// Pure mapping from a history row to its single preferred action.
/// Kept separate from execution so the selection
/// rules are testable and the same code drives both the list's contextual
/// caption and the ellipsis menu.
/// </summary>
public static class ContextActions
{
    /// <summary>
    /// Returns null for types other than FileList and Text, and for text that matches no actionable
    /// kind.
    /// </summary>
    public static ContextAction? For(ClipboardItemType type, string? text)
    {
        switch (type)
        {
            case ClipboardItemType.FileList:
                // The first copied item's containing folder is revealed;
                // the full body stays available in the ellipsis menu.
                var firstPath = FileListFormat.Split(text).FirstOrDefault();
                return firstPath is null
                    ? null
                    : new ContextAction(ContextActionKind.ShowInFolder, "Mostrar na pasta", firstPath);

            case ClipboardItemType.Text:
                break;

            default:
                return null;
        }

        // The checks mirror ContentClassifier.Classify's precedence, so the action agrees with the
        // detected kind.
        if (ContentClassifier.TryGetUrl(text, out var uri))
        {
            return new ContextAction(ContextActionKind.OpenUrl, "Abrir no navegador", uri.AbsoluteUri);
        }

        if (ContentClassifier.TryGetEmail(text, out var email))
        {
            return new ContextAction(ContextActionKind.CopyEmail, "Copiar endereço de e-mail", email);
        }

        if (ContentClassifier.TryGetFilePath(text, out var path))
        {
            return new ContextAction(ContextActionKind.ShowInFolder, "Mostrar na pasta", path);
        }

        // Code gets an explicit "save as file" caption.
        if (ContentClassifier.Classify(text) == ContentKind.Code)
        {
            // The payload here is an extension, not the text; Classify returned Code, so text is
            // non-null.
            return new ContextAction(ContextActionKind.SaveAsFile, "Salvar como arquivo…", SuggestCodeExtension(text!));
        }

        return null;
    }

    /// <summary>
    /// Best-effort extension guess for saved code; falls back to .txt. The
    /// user can always change it in the save dialog.
    /// </summary>
    public static string SuggestCodeExtension(string text)
    {
        var trimmed = text?.TrimStart() ?? "";
        // This accepts more verbs than IsSingleLineSql (ALTER, DROP, WITH), so it only chooses an
        // extension and does not classify.
        if (trimmed.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("INSERT ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("UPDATE ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("DELETE ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("CREATE ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("ALTER ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("DROP ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase))
        {
            return ".sql";
        }

        return ".txt";
    }
}
