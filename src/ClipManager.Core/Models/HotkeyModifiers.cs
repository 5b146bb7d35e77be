/*
 * Bit flags combined with OR; Control|Shift, for example, is 0x0006.
 */
namespace ClipManager.Core.Models;

[Flags]
public enum HotkeyModifiers : uint
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
}
