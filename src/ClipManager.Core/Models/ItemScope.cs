/*
 * Names the subset of items being worked with, such as Trash or Category.
 */
namespace ClipManager.Core.Models;

public enum ItemScope
{
    All,
    Favorites,
    Pinned,
    Trash,
    Category,
}
