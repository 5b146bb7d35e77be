using System;
using System.Collections.Generic;
using System.Linq;

namespace ClipManager.Core.Models;

// Atalho global = combinação de modificadores + uma tecla. Independe do Win32 de propósito:
// quem registra de fato no sistema é a plataforma (host); aqui ficam o formato persistido, a
// exibição e as regras de validação.
public readonly record struct HotkeyGesture(HotkeyModifiers Modifiers, uint VirtualKey)
{
    // Ctrl+Shift+V: o padrão clipboard-manager que o Windows não usa (colar real continua em Ctrl+V).
    public static HotkeyGesture Default { get; } = new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 'V');

    // Abrir o manager: Ctrl+Shift+M.
    public static HotkeyGesture DefaultOpenMain { get; } = new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 'M');

    /// <summary>
    /// Built once per type load; KeyCodes inverts it, so every display name must be unique or the
    /// reverse lookup would collide on duplicate keys.
    /// </summary>
    private static readonly Dictionary<uint, string> KeyNames = BuildKeyNames();
    private static readonly Dictionary<string, uint> KeyCodes =
        KeyNames.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

    // Combinações que quebram o modelo do app se sobrescritas: colar clipes (o próprio app
    // reenvia Ctrl+V/Shift+Insert) e os atalhos básicos de edição de texto.
    private static readonly HashSet<(HotkeyModifiers, uint)> Reserved = new()
    {
        (HotkeyModifiers.Control, 'V'),
        (HotkeyModifiers.Control, 'C'),
        (HotkeyModifiers.Control, 'X'),
        (HotkeyModifiers.Control, 0x2Du),
        (HotkeyModifiers.Shift, 0x2Du),
    };

    /// <summary>
    /// Order matters only for which message the user sees: missing modifier first, then unsupported
    /// key, then reserved combination.
    /// </summary>
    public bool IsValid(out string? error)
    {
        if (Modifiers == HotkeyModifiers.None)
        {
            error = "O atalho precisa de pelo menos um modificador (Ctrl, Alt, Shift ou Win).";
            return false;
        }

        if (!KeyNames.ContainsKey(VirtualKey))
        {
            error = "Tecla não suportada para atalho global.";
            return false;
        }

        // The match is exact, so Ctrl+Shift+V passes while plain Ctrl+V is rejected; 0x2D is
        // Insert.
        if (Reserved.Contains((Modifiers, VirtualKey)))
        {
            error = "Esse atalho é usado para copiar/colar no Windows e não pode ser substituído.";
            return false;
        }

        error = null;
        return true;
    }

    // "Ctrl + Shift + V", pronto para exibir.
    public string DisplayText => string.Join(" + ", Parts());

    // Forma persistida em settings: "Ctrl+Shift+V".
    public string ToStorageString() => string.Join("+", Parts());

    public override string ToString() => DisplayText;

    private IEnumerable<string> Parts()
    {
        if (Modifiers.HasFlag(HotkeyModifiers.Control)) yield return "Ctrl";
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) yield return "Alt";
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) yield return "Shift";
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) yield return "Win";
        // The hex fallback only shows for keys outside KeyNames, which IsValid already rejects, so
        // such text cannot be parsed back by TryParse.
        yield return KeyNames.TryGetValue(VirtualKey, out var name) ? name : $"0x{VirtualKey:X2}";
    }

    /// <summary>
    /// Accepts tokens in any order and case, e.g. " shift + CTRL+v " gives Ctrl+Shift+V; repeated
    /// modifiers are harmless because they are OR-ed.
    /// </summary>
    public static bool TryParse(string? text, out HotkeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var modifiers = HotkeyModifiers.None;
        uint key = 0;
        foreach (var token in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (token.ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= HotkeyModifiers.Control;
                    break;
                case "alt":
                    modifiers |= HotkeyModifiers.Alt;
                    break;
                case "shift":
                    modifiers |= HotkeyModifiers.Shift;
                    break;
                case "win":
                case "windows":
                    modifiers |= HotkeyModifiers.Win;
                    break;
                default:
                    // A second non-modifier token fails the parse, so "Ctrl+A+B" is rejected
                    // rather than keeping one key.
                    if (key != 0 || !KeyCodes.TryGetValue(token, out key))
                        return false;
                    break;
            }
        }

        // Zero is never a valid key code in KeyNames, so it doubles as "no key seen"; a text of
        // only modifiers fails here.
        if (key == 0)
            return false;

        // No validity check here: callers wanting reserved combinations and missing modifiers
        // rejected must call IsValid, as ParseOrDefault does.
        gesture = new HotkeyGesture(modifiers, key);
        return true;
    }

    // Lê um valor persistido, caindo para o padrão se o texto for inválido ou reservado.
    public static HotkeyGesture ParseOrDefault(string? text) =>
        TryParse(text, out var g) && g.IsValid(out _) ? g : Default;

    private static Dictionary<uint, string> BuildKeyNames()
    {
        var names = new Dictionary<uint, string>();
        // Letras/dígitos coincidem com os códigos de VK; só o resto vem escrito à mão.
        for (uint ch = 'A'; ch <= 'Z'; ch++) names[ch] = ((char)ch).ToString();
        for (uint ch = '0'; ch <= '9'; ch++) names[ch] = ((char)ch).ToString();
        // F1..F24 map to 0x70..0x87, e.g. fn = 11 gives 0x7B named "F12".
        for (uint fn = 0; fn < 24; fn++) names[0x70u + fn] = $"F{fn + 1}";
        names[0x20u] = "Space";
        names[0x2Du] = "Insert";
        names[0x2Eu] = "Delete";
        names[0x24u] = "Home";
        names[0x23u] = "End";
        names[0x21u] = "PageUp";
        names[0x22u] = "PageDown";
        names[0x25u] = "Left";
        names[0x26u] = "Up";
        names[0x27u] = "Right";
        names[0x28u] = "Down";
        return names;
    }
}
