namespace ClipManager.Core.Models;

/// <summary>What a note contains: a text note, or an image (stored as PNG bytes).</summary>
public enum NoteKind
{
    Text,
    /// <summary>
    /// Image notes hold PNG bytes instead of text.
    /// </summary>
    Image,
    Mixed,
}
