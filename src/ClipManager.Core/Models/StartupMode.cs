/*
 * How the app appears at launch: window shown, minimized, or tray only.
 */
namespace ClipManager.Core.Models;

public enum StartupMode
{
    ShowWindow,
    Minimized,
    TrayOnly,
}
