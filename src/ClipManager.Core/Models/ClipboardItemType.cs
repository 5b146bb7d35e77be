/*
 * Kinds of clipboard item; Text through FileList are 0-5, Unknown is 99.
 */
namespace ClipManager.Core.Models;

public enum ClipboardItemType
{
    Text,
    Image,
    RichText,
    Html,
    File,
    FileList,
    Unknown = 99,
}
