/*
 * Describes where clipboard content came from: application, process name, process path and window
 * title.
 */
namespace ClipManager.Core.Models;

public sealed record SourceInfo(string Application, string ProcessName, string ProcessPath, string WindowTitle);
