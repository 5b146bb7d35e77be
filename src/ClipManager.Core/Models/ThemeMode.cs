/*
 * Theme choice: follow System, or use a fixed Light or Dark theme.
 */
namespace ClipManager.Core.Models;

public enum ThemeMode
{
    System,
    Light,
    Dark,
}
