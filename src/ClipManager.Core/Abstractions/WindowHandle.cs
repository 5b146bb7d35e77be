namespace ClipManager.Core.Abstractions;

/// <summary>Непрозрачная ссылка на окно приложения-источника (для автовставки).</summary>
public readonly record struct WindowHandle(long Value);
