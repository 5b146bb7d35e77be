/*
 * Bundles a text result with a validity flag and an optional, nullable error message.
 */
using System.Text.Json;

namespace ClipManager.Core.Services;

public sealed record JsonFormatResult(string Text, bool IsValid, string? Error);
