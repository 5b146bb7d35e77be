namespace ClipManager.Core.Services;

/// <summary>Classifies plain text for the detail view's content badge.</summary>
public enum ContentKind
{
    /// <summary>
    /// Plain is the fallback when no other kind matches.
    /// </summary>
    Plain,
    Url,
    Email,
    FilePath,
    /// <summary>
    /// Code has no quick operation of its own in ContextActionKind; SaveAsFile is the nearest.
    /// </summary>
    Code,
}

/// <summary>
/// The one-click operation a detail view can offer for a given content kind.
/// None means the kind has no quick operation (use the Copy/Paste buttons).
/// </summary>
public enum ContextActionKind
{
    /// <summary>
    /// None leaves only the Copy and Paste buttons.
    /// </summary>
    None,
    OpenUrl,
    CopyEmail,
    ShowInFolder,
    SaveAsFile,
}
