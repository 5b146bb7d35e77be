using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

/// <summary>
/// Глобальные горячие клавиши. Первый слот — быстрый поиск (QuickPopup),
/// второй — главное окно.
/// </summary>
public interface IHotkeyService : IDisposable
{
    /// <summary>Сработала комбинация быстрого доступа (QuickPopup).</summary>
    event EventHandler QuickPopupPressed;

    /// <summary>Текущая комбинация быстрого доступа; null — не зарегистрирована.</summary>
    HotkeyGesture? Current { get; }

    /// <summary>Занимает комбинацию быстрого доступа.</summary>
    HotkeyRegistrationResult Register(HotkeyGesture gesture);

    /// <summary>Снимает регистрацию.</summary>
    void Unregister();

    /// <summary>Сработала комбинация главного окна.</summary>
    event EventHandler OpenMainPressed;

    /// <summary>Текущая комбинация главного окна; null — не зарегистрирована.</summary>
    HotkeyGesture? CurrentOpenMain { get; }

    /// <summary>Занимает комбинацию главного окна.</summary>
    HotkeyRegistrationResult RegisterOpenMain(HotkeyGesture gesture);

    /// <summary>Снимает регистрацию главного окна.</summary>
    void UnregisterOpenMain();
}
