/*
 * Holds clipboard content as typed text or optional PNG image bytes.
 */
namespace ClipManager.Core.Models;

public sealed record ClipboardPayload(ClipboardItemType Type, string? Text, byte[]? ImagePng = null);
