namespace ClipManager.Core.Models;

/// <summary>
/// Every persisted preference, stored whole as JSON; a missing field keeps its default.
/// </summary>
public sealed record AppSettings
{
    public int TrashRetentionDays { get; init; } = 30;

    /// <summary>0 = sem limite de itens.</summary>
    public int MaxItems { get; init; } = 1000;

    public bool DeleteOldItems { get; init; }
    public int DeleteAfterDays { get; init; } = 30;

    public bool LimitStorage { get; init; }
    public int StorageLimitGb { get; init; } = 2;

    /// <summary>Categoria de destino ao iniciar; 0 = nenhuma.</summary>
    public long DefaultTargetId { get; init; }

    public string QuickPopupHotkey { get; init; } = HotkeyGesture.Default.ToStorageString();

    /// <summary>Vazio = atalho desligado.</summary>
    public string OpenMainHotkey { get; init; } = HotkeyGesture.DefaultOpenMain.ToStorageString();

    public ThemeMode Theme { get; init; } = ThemeMode.System;
    public CardDensity CardDensity { get; init; } = CardDensity.Comfortable;
    public QuickPopupEnterAction QuickPopupEnter { get; init; } = QuickPopupEnterAction.Paste;
    public DoubleClickAction DoubleClickAction { get; init; } = DoubleClickAction.CopyToClipboard;

    /// <summary>Processos cujas cópias não entram no histórico (comparados com ProcessNames.AreSame).</summary>
    public IReadOnlyList<string> IgnoredApps { get; init; } = [];
}
