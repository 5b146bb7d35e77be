namespace ClipManager.Core.Abstractions;

/// <summary>Что изменилось в библиотеке заметок.</summary>
public sealed class NotesChangedEventArgs : EventArgs
{
    /// <summary>
    /// A null noteId together with foldersChanged false still means the whole list may have
    /// changed.
    /// </summary>
    public NotesChangedEventArgs(long? noteId, bool foldersChanged)
    {
        NoteId = noteId;
        FoldersChanged = foldersChanged;
    }

    /// <summary>Id затронутой заметки; null — менялся весь список/папки.</summary>
    public long? NoteId { get; }

    /// <summary>Менялось дерево папок (создание/переименование/удаление).</summary>
    public bool FoldersChanged { get; }
}
