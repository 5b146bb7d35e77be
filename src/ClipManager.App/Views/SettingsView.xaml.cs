/*
 * Turns key presses into hotkey gestures while the settings view model is recording. During
 * recording, every key is swallowed and Escape cancels. Each non-modifier key is sent to the view
 * model together with the modifiers held at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClipManager.App.ViewModels;
using ClipManager.Core.Models;

namespace ClipManager.App.Views;

public sealed record LanguageChoice(string? Id, string Name);

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm || !vm.IsRecordingAny)
        {
            base.OnPreviewKeyDown(e);
            return;
        }
        e.Handled = true;
        // Alt combinations arrive as Key.System with the real key in SystemKey, so this unwraps it
        // before matching.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape) { vm.CancelRecording(); return; }
        if (IsModifierOnly(key)) return;

        var mods = HotkeyModifiers.None;
        var pressed = Keyboard.Modifiers;
        if (pressed.HasFlag(ModifierKeys.Control)) mods |= HotkeyModifiers.Control;
        if (pressed.HasFlag(ModifierKeys.Alt)) mods |= HotkeyModifiers.Alt;
        if (pressed.HasFlag(ModifierKeys.Shift)) mods |= HotkeyModifiers.Shift;
        // Win is also taken from the LWin and RWin key states, not only from Keyboard.Modifiers.
        if (pressed.HasFlag(ModifierKeys.Windows) || Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
            mods |= HotkeyModifiers.Win;

        vm.ApplyRecordedHotkey(new HotkeyGesture(mods, (uint)KeyInterop.VirtualKeyFromKey(key)));

        // Modifier keys alone, and IME or dead-key intermediate presses, form no gesture, so
        // recording waits for a following key.
        static bool IsModifierOnly(Key key) => key is Key.None or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
            or Key.ImeProcessed or Key.DeadCharProcessed;
    }
}
