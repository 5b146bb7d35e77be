namespace ClipManager.App.ViewModels;

/// <summary>Modo da janela principal: recortes ou anotações.</summary>
public enum AppMode
{
    /// <summary>
    /// Clips is the zero value, so a default AppMode means clips.
    /// </summary>
    Clips,
    Notes,
}

/// <summary>Abas do painel de detalhes.</summary>
public enum DetailsTab
{
    Details,
    Raw,
    Info,
}

/// <summary>Filtros rápidos da lista.</summary>
public enum FilterKind
{
    All,
    Text,
    Image,
    Today,
    Last7Days,
}

/// <summary>Seções da janela de configurações.</summary>
public enum SettingsSection
{
    /// <summary>
    /// General is the zero value, so an unset section means General.
    /// </summary>
    General,
    History,
    Clipboard,
    Hotkeys,
    Privacy,
    Appearance,
    Storage,
}
