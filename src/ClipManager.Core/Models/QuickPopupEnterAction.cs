/*
 * What Enter does in the quick popup: use the item or paste it.
 */
namespace ClipManager.Core.Models;

public enum QuickPopupEnterAction
{
    Use,
    Paste,
}
