using System.Windows;
using System.Windows.Threading;
using ClipManager.App.ViewModels;
using ClipManager.App.Views;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.Services;

/// <summary>
/// Orquestra o registro do atalho global e a visibilidade do Quick Popup.
/// Recebe o <c>IHotkeyService</c> por DI — nunca cria próprio serviço de janela e,
/// portanto, nunca cria uma segunda janela invisível.
/// </summary>
public sealed partial class QuickPopupController : IDisposable
{
    private readonly IHotkeyService _hotkeys;
    private readonly ISettingsService _settings;
    private readonly IWindowFocusService _focus;
    private readonly QuickPopupViewModel _viewModel;
    private readonly AppShell _shell;
    private readonly ILogger<QuickPopupController> _logger;

    private QuickPopupWindow? _window;
    /// <summary>
    /// Setting texts last registered; compared with current settings to skip re-registering on
    /// unrelated changes.
    /// </summary>
    private string? _registeredText;
    private string? _registeredMainText;

    /// <summary>Exibição em andamento: um novo pedido enquanto o popup abre é ignorado.</summary>
    private bool _opening;

    public QuickPopupController(
        IHotkeyService hotkeys,
        ISettingsService settings,
        IWindowFocusService focus,
        QuickPopupViewModel viewModel,
        AppShell shell,
        ILogger<QuickPopupController> logger)
    {
        _hotkeys = hotkeys;
        _settings = settings;
        _focus = focus;
        _viewModel = viewModel;
        _shell = shell;
        _logger = logger;
    }

    /// <summary>Mensagem para a tela quando o atalho não pode ser registrado; nulo se ele está ativo.</summary>
    public string? HotkeyError { get; private set; }

    /// <summary>Erro do atalho "abrir o ClipManager", quando ele não pôde ser ligado — o do Quick
    /// Popup tem o seu, e separar os dois é o que deixa a Configurações apontar o controle certo.</summary>
    public string? OpenMainError { get; private set; }

    /// <summary>Começa a acompanhar o foco das janelas, registra o atalho e passa a reagir a ele.</summary>
    public void Initialize()
    {
        _focus.StartTracking();
        _hotkeys.QuickPopupPressed += OnHotkey;
        _hotkeys.OpenMainPressed += OnOpenMainHotkey;
        _shell.QuickPopupRequested += OnRequested;
        _viewModel.CloseRequested += OnCloseRequested;
        _viewModel.OpenMainRequested += OnOpenMainRequested;
        _settings.Changed += OnSettingsChanged;
        RegisterFromSettings();
    }

    /// <summary>As Configurações mudaram: se o atalho que esta tela usa de fato mudou, registra o novo.</summary>
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        if (_settings.Current.QuickPopupHotkey != _registeredText
            || _settings.Current.OpenMainHotkey != _registeredMainText)
        {
            // O `Settings.Changed` pode nascer da thread do ViewModel; o registro fica no dispatcher.
            Application.Current?.Dispatcher.BeginInvoke((Func<HotkeyRegistrationResult>)RegisterFromSettings);
        }
    }

    /// <summary>Registra o atalho a partir das Configurações; atalho inválido ou ocupado cai no padrão (ou fica sem).</summary>
    public HotkeyRegistrationResult RegisterFromSettings()
    {
        var text = _settings.Current.QuickPopupHotkey;
        // The text is recorded even when parsing falls back to the default, so an invalid stored
        // value does not trigger a re-register on every settings change.
        _registeredText = text;
        var gesture = HotkeyGesture.ParseOrDefault(text);

        var result = _hotkeys.Register(gesture);
        HotkeyError = result.Success ? null : result.Error;

        if (!result.Success)
        {
            _logger.LogWarning("Atalho do Quick Popup indisponível: {Error}", result.Error);
            _shell.Notify(result.Error + " O popup rápido continua disponível pelo ícone da bandeja.");
        }

        // The main-window hotkey is re-registered after the popup one, so its conflict check sees
        // the new popup gesture.
        RegisterOpenMainFromSettings();
        return result;
    }

    /// <summary>
    /// Registra o atalho de "abrir o ClipManager" das Configurações. Vazio o deixa desligado;
    /// inválido cai no padrão, que não pode tomar o do Quick Popup.
    /// </summary>
    private void RegisterOpenMainFromSettings()
    {
        var text = _settings.Current.OpenMainHotkey;
        _registeredMainText = text;

        // Vazio não é inválido: o atalho está desligado, não perdido.
        if (string.IsNullOrWhiteSpace(text))
        {
            _hotkeys.UnregisterOpenMain();
            OpenMainError = null;
            return;
        }

        // A gesture that parses but is not valid also falls back to DefaultOpenMain.
        var gesture = HotkeyGesture.TryParse(text, out var parsed) && parsed.IsValid(out _)
            ? parsed
            : HotkeyGesture.DefaultOpenMain;

        // A conflict with the popup is decided here without asking the hotkey service, so the
        // popup combination is never registered twice.
        var result = SameAsPopup(gesture) ? Conflict(gesture) : _hotkeys.RegisterOpenMain(gesture);
        OpenMainError = result.Success ? null : result.Error;

        if (!result.Success)
        {
            _logger.LogWarning("Atalho para abrir o ClipManager indisponível: {Error}", result.Error);
            _shell.Notify(result.Error + " A janela continua disponível pelo ícone da bandeja.");
        }
    }

    /// <summary>Uma combinação não pode servir a duas funções do app.</summary>
    private bool SameAsPopup(HotkeyGesture gesture) => _hotkeys.Current is { } popup && popup == gesture;
    private bool SameAsOpenMain(HotkeyGesture gesture) => _hotkeys.CurrentOpenMain is { } open && open == gesture;

    private static HotkeyRegistrationResult Conflict(HotkeyGesture gesture) => HotkeyRegistrationResult.Fail(
        string.Format("O atalho {0} já é usado por outra função do ClipManager.", gesture.DisplayText));

    /// <summary>
    /// Troca o atalho de "abrir o ClipManager" a partir do campo de captura — vazio o desliga. Falho
    /// (ocupado pelo sistema ou por outro app) fica sem trocar nada: quem chama mantém o campo no
    /// texto salvo antes, e o usuário escolhe outra combinação sem ficar travado.
    /// </summary>
    public HotkeyRegistrationResult TryChangeOpenMainHotkey(HotkeyGesture? gesture)
    {
        if (gesture is null)
        {
            _hotkeys.UnregisterOpenMain();
            // Empty text matches what settings store for a disabled hotkey, so the next settings
            // change does not re-register.
            _registeredMainText = "";
            OpenMainError = null;
            return HotkeyRegistrationResult.Ok;
        }

        var result = SameAsPopup(gesture.Value) ? Conflict(gesture.Value) : _hotkeys.RegisterOpenMain(gesture.Value);
        if (result.Success)
        {
            _registeredMainText = gesture.Value.ToStorageString();
            OpenMainError = null;
        }
        else
        {
            OpenMainError = result.Error;
        }

        return result;
    }

    /// <summary>
    /// Troca o atalho a partir da tela de configurações (atalho capturado pelo usuário). Atalho
    /// ocupado é recusado sem alterar o registro anterior, e a mensagem do conflito vai para a tela.
    /// </summary>
    public HotkeyRegistrationResult TryChangeHotkey(HotkeyGesture gesture)
    {
        // Only the main-window hotkey is checked; a clash is refused before touching the current
        // popup registration.
        if (SameAsOpenMain(gesture))
        {
            var conflict = Conflict(gesture);
            HotkeyError = conflict.Error;
            return conflict;
        }

        var result = _hotkeys.Register(gesture);
        if (result.Success)
        {
            // The stored text is only updated on success, so a failed change leaves the previous
            // one to compare with settings.
            _registeredText = gesture.ToStorageString();
            HotkeyError = null;
        }
        else
        {
            HotkeyError = result.Error;
        }

        return result;
    }

    private void OnHotkey(object? sender, EventArgs e)
    {
        _logger.LogInformation("Atalho global acionado");
        Toggle();
    }

    private void OnOpenMainHotkey(object? sender, EventArgs e)
    {
        _logger.LogInformation("Atalho para abrir o ClipManager acionado");
        OpenMainWindow();
    }

    /// <summary>Traz a janela principal ao foco, fechando o Quick Popup antes.</summary>
    /// <remarks>
    /// Usada pelo atalho global de abertura, feito para funcionar de qualquer tela: com o Quick
    /// Popup aberto por cima, o serviço de janelas deixaria ele por cima da principal.
    /// </remarks>
    public void OpenMainWindow()
    {
        try
        {
            // Nunca as duas visíveis ao mesmo tempo.
            _window?.HidePopup();
            _shell.ShowMainWindow();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao abrir a janela principal");
        }
    }

    private void OnOpenMainRequested(object? sender, EventArgs e) => OpenMainWindow();

    private void OnRequested() => Toggle();

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        _logger.LogDebug("Quick Popup fechado");
        _window?.HidePopup();
    }

    /// <summary>Abre o Quick Popup ou o fecha se já estiver aberto (comportamento do atalho global).</summary>
    public void Toggle()
    {
        try
        {
            // Duas aberturas seguidas (atalho + bandeja, ou bandeja duas vezes) resolvem-se na primeira.
            if (_opening)
            {
                return;
            }

            // The popup window is created lazily once and then reused, only hidden between uses.
            _window ??= new QuickPopupWindow(_viewModel) { Trace = msg => _logger.LogInformation("{Message}", msg) };

            if (_window.IsVisible)
            {
                _window.HidePopup();
            }
            else
            {
                // ShowAsync is not awaited; Toggle returns at once and its catch does not see
                // failures raised after the first await.
                _ = ShowAsync(_window);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao abrir o Quick Popup");
        }
    }

    /// <summary>Carrega a lista do popup e então mostra e ativa a janela; pedidos durante a abertura são ignorados.</summary>
    private async Task ShowAsync(QuickPopupWindow window)
    {
        _opening = true;
        try
        {
            await _viewModel.ResetAndLoadAsync();
            window.ShowPopup();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao abrir o Quick Popup");
        }
        finally
        {
            _opening = false;
        }
    }

    public void Dispose()
    {
        _hotkeys.QuickPopupPressed -= OnHotkey;
        _hotkeys.OpenMainPressed -= OnOpenMainHotkey;
        _shell.QuickPopupRequested -= OnRequested;
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.OpenMainRequested -= OnOpenMainRequested;
        _settings.Changed -= OnSettingsChanged;
        // CloseForExit really closes the window, unlike HidePopup used during normal use.
        _window?.CloseForExit();
        _window = null;
    }
}
