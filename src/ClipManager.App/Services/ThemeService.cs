/*
 * Keeps the WPF application's light or dark theme dictionary and its card spacing resources in
 * line with the user's settings. Start subscribes to settings changes and to Windows
 * user-preference changes, then applies the current settings once; both handlers queue Apply on
 * the application dispatcher. Apply picks the theme from the setting or, in automatic mode, from
 * the registry, swaps the merged theme dictionary and sets the card padding and margin. Dispose
 * undoes the two subscriptions made by Start.
 */
using System.Windows;

using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ClipManager.App.Services;

/// <summary>
/// Resolve o tema da UI. As cores do XAML são estáticas (dicionários de tema); este serviço
/// troca esses dicionários quando o app é claro/escuro/automático ou quando o Windows alterna
/// o tema em modo automático.
/// </summary>
public sealed class ThemeService : IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly ISettingsService _settings;
    private readonly ILogger<ThemeService> _logger;
    /// <summary>
    /// Guards Start against subscribing twice and makes Dispose do nothing until Start has run.
    /// </summary>
    private bool _started;

    public ThemeService(ISettingsService settings, ILogger<ThemeService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public void Start()
    {
        if (_started) return;
        _started = true;

        _settings.Changed += OnSettingsChanged;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        Apply(_settings.Current);
    }

    /// <summary>
    /// Apply edits application resources, so the call is queued on the dispatcher instead of
    /// running on the raising thread; with no current Application nothing is queued.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e) =>
        Application.Current?.Dispatcher.BeginInvoke(() => Apply(_settings.Current));

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Only General preference changes are considered, and only in automatic mode, because an
        // explicit Light or Dark setting never reads the Windows theme.
        if (e.Category != UserPreferenceCategory.General) return;
        if (_settings.Current.Theme != ClipManager.Core.Models.ThemeMode.System) return;
        Application.Current?.Dispatcher.BeginInvoke(() => Apply(_settings.Current));
    }

    /// <summary>Aplica o tema resolvido. Idempotente.</summary>
    public void Apply(AppSettings s)
    {
        try
        {
            var app = Application.Current;
            if (app is null) return;

            // Light gives true and Dark gives false; any other mode falls back to the registry
            // value.
            var useLight = s.Theme switch
            {
                ClipManager.Core.Models.ThemeMode.Light => true,
                ClipManager.Core.Models.ThemeMode.Dark => false,
                _ => SystemUsesLightTheme()
            };

            SwapThemeDictionary(app, useLight ? "Theme.Light.xaml" : "Theme.Dark.xaml");

            // Compact density uses padding 10,6,10,6 and a bottom margin of 4; any other density
            // uses 12,10,12,10 and a bottom margin of 8.
            var compact = s.CardDensity == CardDensity.Compact;
            app.Resources["CardPadding"] = compact
                ? new Thickness(10, 6, 10, 6)
                : new Thickness(12, 10, 12, 10);
            app.Resources["CardMargin"] = compact
                ? new Thickness(0, 0, 6, 4)
                : new Thickness(0, 0, 6, 8);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao aplicar o tema");
        }
    }

    private static void SwapThemeDictionary(Application app, string file)
    {
        var merged = app.Resources.MergedDictionaries;
        var uri = new Uri("/ClipManager.App;component/Themes/" + file, UriKind.Relative);

        // Finds the first merged dictionary whose source mentions either theme name, ignoring
        // case, so the existing theme is replaced rather than stacked.
        var index = merged.ToList().FindIndex(d =>
            d.Source?.OriginalString is { } src &&
            (src.Contains("Theme.Light", StringComparison.OrdinalIgnoreCase) ||
             src.Contains("Theme.Dark", StringComparison.OrdinalIgnoreCase)));

        var dict = new ResourceDictionary { Source = uri };
        if (index >= 0)
        {
            // Returns early when the requested file is already loaded, which keeps repeated Apply
            // calls from reloading the same resources.
            if (merged[index].Source?.OriginalString.EndsWith(file, StringComparison.OrdinalIgnoreCase) == true)
                return;
            merged[index] = dict;
        }
        else
        {
            // Inserted first so that dictionaries merged after it still override its keys, since
            // later merged dictionaries take precedence in WPF.
            merged.Insert(0, dict);
        }
    }

    /// <summary>Lê o tema do sistema: AppsUseLightTheme = 0 → escuro.</summary>
    private static bool SystemUsesLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            var value = key?.GetValue("AppsUseLightTheme");
            // A missing key or a non-integer value counts as light; 0 means dark and any other
            // integer light. A registry error also yields light.
            return value is int i ? i != 0 : true;
        }
        catch
        {
            return true;
        }
    }

    public void Dispose()
    {
        if (!_started) return;
        _settings.Changed -= OnSettingsChanged;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _started = false;
    }
}
