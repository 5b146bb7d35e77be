using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

namespace ClipManager.Core.Services;

/// <summary>
/// Resolves and executes the contextual action for a history row.
/// </summary>
public sealed class ContextActionService
{
    private readonly IClipboardHistoryService _history;
    private readonly IShellLauncher _launcher;
    private readonly IClipboardWriter _writer;
    private readonly IInternalWriteTracker _internalWrites;

    public ContextActionService(
        IClipboardHistoryService history,
        IShellLauncher launcher,
        IClipboardWriter writer,
        IInternalWriteTracker internalWrites)
    {
        _history = history;
        _launcher = launcher;
        _writer = writer;
        _internalWrites = internalWrites;
    }

    /// <summary>The caption to show on a row's hover button.</summary>
    public async Task<ContextAction?> GetActionAsync(long itemId, CancellationToken ct = default)
    {
        var item = await _history.GetAsync(itemId, ct).ConfigureAwait(false);
        return item is null ? null : ContextActions.For(item.Type, item.TextContent);
    }

    public async Task<ContextActionResult> ExecuteAsync(long itemId, CancellationToken ct = default)
    {
        // A missing item and an item without an action both produce the same user-facing message.
        var action = await GetActionAsync(itemId, ct).ConfigureAwait(false)
            ?? throw new UserMessageException("Este item não tem uma ação disponível.");

        switch (action.Kind)
        {
            case ContextActionKind.OpenUrl:
                // The stored token is the normalised absolute URL, so anything
                // launched here was already validated as safe to hand to the OS.
                _launcher.OpenUrl(new Uri(action.Payload));
                return new ContextActionResult(action.Kind, "Aberto no navegador");

            case ContextActionKind.ShowInFolder:
                _launcher.ShowInFolder(action.Payload);
                return new ContextActionResult(action.Kind, "Mostrado no Explorer");

            case ContextActionKind.CopyEmail:
                // The bare address, not the mailto: form, goes to the
                // clipboard.
                _internalWrites.Expect(ContentHasher.HashText(action.Payload));
                await _writer.WriteAsync(new ClipboardPayload(ClipboardItemType.Text, action.Payload), ct).ConfigureAwait(false);
                return new ContextActionResult(action.Kind, "Endereço de e-mail copiado", action.Payload);

            default:
                // SaveAsFile and any other kind do nothing here and return the payload, the
                // suggested extension, for the caller to use.
                return new ContextActionResult(action.Kind, "", action.Payload);
        }
    }
}

public sealed record ContextActionResult(ContextActionKind Kind, string Message, string? Payload = null);
