/*
 * Manages the per-user Run registry value that launches this executable with a mode argument.
 * Enable writes the quoted current process path followed by the mode flag, and Disable removes the
 * value if it is present. EnsureCurrentPath rewrites the value with the same mode whenever the
 * registered path differs from the running executable. Every read opens the key anew, so the
 * properties always reflect the registry as it is now.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Win32;

namespace ClipManager.Windows;

/// <summary>
/// Início com o Windows: o valor "ClipManager" em HKCU\...\Run guarda o exe entre aspas e o
/// argumento do modo ("--minimized", "--tray" ou nada), os mesmos que App.OnStartup lê.
/// </summary>
public sealed class StartupService : IStartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ClipManager";

    public bool IsEnabled => ReadValue() is not null;

    /// <summary>
    /// Null when the value is missing or is not a string.
    /// </summary>
    public StartupMode? CurrentMode => ReadValue() is { } value ? ModeOf(value) : null;

    public void Enable(StartupMode mode)
    {
        string arguments = mode switch
        {
            StartupMode.Minimized => " --minimized",
            StartupMode.TrayOnly => " --tray",
            _ => "",
        };
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"{arguments}");
    }

    public void Disable()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public void EnsureCurrentPath()
    {
        if (ReadValue() is not { } value)
        {
            return;
        }
        // Takes the text between the first pair of quotes, or everything up to the first space
        // when unquoted: "C:\App\x.exe" --tray yields C:\App\x.exe. With no closing quote the
        // slice is empty, never equals the process path, and the value gets rewritten.
        string registered = value.StartsWith('"') ? value[1..Math.Max(1, value.IndexOf('"', 1))] : value.Split(' ')[0];
        if (!string.Equals(registered, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
        {
            Enable(ModeOf(value));
        }
    }

    /// <summary>
    /// --tray is tested first, so a value containing both flags reads as TrayOnly.
    /// </summary>
    private static StartupMode ModeOf(string value) =>
        value.Contains("--tray", StringComparison.OrdinalIgnoreCase) ? StartupMode.TrayOnly
        : value.Contains("--minimized", StringComparison.OrdinalIgnoreCase) ? StartupMode.Minimized
        : StartupMode.ShowWindow;

    private static string? ReadValue()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(ValueName) as string;
    }
}
