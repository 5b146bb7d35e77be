namespace ClipManager.Core.Models;

/// <summary>
/// Error holds the message for the user when Success is false.
/// </summary>
public sealed record HotkeyRegistrationResult(bool Success, string? Error)
{
    public static HotkeyRegistrationResult Ok { get; } = new(true, null);

    public static HotkeyRegistrationResult Fail(string? error) => new(false, error);
}
