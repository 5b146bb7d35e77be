using System.IO;
using ClipManager.App.ViewModels;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using ClipManager.Core.Services;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.Services;

/// <summary>
/// Ações sobre um item, executadas da mesma forma pelo Quick Popup e pela janela principal
/// (cópia, exportação, imagem, nomear, fixar/favoritar, categorizar, excluir, …).
/// </summary>
/// <remarks>
/// Cada ação é tolerante a falhas — uma exportação ou exclusão que não pode ser concluída avisa o
/// usuário em vez de ser engolida — e notifica em tom de sistema ("Copiado para a área de
/// transferência").
/// </remarks>
public sealed class ItemActions
{
    private readonly IClipboardService _clipboard;
    private readonly IClipboardPasteService _pasteService;
    private readonly IWindowFocusService _focus;
    private readonly IClipboardHistoryService _history;
    private readonly IClipboardExportService _exporter;
    private readonly IFileDialogService _fileDialog;
    private readonly ContextActionService _contextActions;
    private readonly IAppShell _shell;
    private readonly IUserPrompt _prompt;
    private readonly ILogger<ItemActions> _logger;

    public ItemActions(
        IClipboardService clipboard,
        IClipboardPasteService pasteService,
        IWindowFocusService focus,
        IClipboardHistoryService history,
        IClipboardExportService exporter,
        IFileDialogService fileDialog,
        ContextActionService contextActions,
        IAppShell shell,
        IUserPrompt prompt,
        ILogger<ItemActions> logger)
    {
        _clipboard = clipboard;
        _pasteService = pasteService;
        _focus = focus;
        _history = history;
        _exporter = exporter;
        _fileDialog = fileDialog;
        _contextActions = contextActions;
        _shell = shell;
        _prompt = prompt;
        _logger = logger;
    }

    /// <summary>Mensagem curta (tom de sistema) sobre o resultado da ação, para a janela atual.</summary>
    public event Action<string>? Notified;

    /// <summary>
    /// Emite uma mensagem sobre o resultado de uma ação feita por quem está acima desta camada
    /// (ex.: o visualizador) pelo mesmo canal das ações internas.
    /// </summary>
    public void Notify(string message) => Notified?.Invoke(message);

    /// <summary>Copia o item para a área de transferência (sem colar nada).</summary>
    public Task CopyAsync(long id) => RunAsync(async () =>
    {
        await _clipboard.CopyToClipboardAsync(id);
        Notified?.Invoke("Copiado para a área de transferência");
    }, "copiar o item");

    /// <summary>
    /// Envia o item para a área de transferência e traz a janela anterior ao foco, sem colar.
    /// </summary>
    /// <remarks>
    /// A ação da janela principal: depois dela o usuário decide como colar (<c>Ctrl+V</c>, com
    /// qualquer formato ou sem formatação, segundo a app).
    ///
    /// Fecha só depois que a área de transferência está pronta: o <c>Ctrl+V</c> tem que chegar ao
    /// destino já com o conteúdo novo.
    /// </remarks>
    public Task UseAsync(long id) => RunAsync(async () =>
    {
        await _clipboard.CopyToClipboardAsync(id);
        _shell.HideMainWindow();
    }, "usar o item");

    /// <summary>Coloca o item na janela ativa (ou na janela que estava ativa antes).</summary>
    public Task PasteAsync(long id, bool hideMainWindow = true) => RunAsync(async () =>
    {
        // The target is captured before the main window is hidden, so hiding cannot change which
        // window receives the paste; the process name is only for the log.
        var target = _focus.GetPasteTarget();
        string? targetProcess = target is { } t ? _focus.DescribeProcess(t) : null;

        // Passing false keeps the main window up, e.g. when the caller is a window other than the
        // main one.
        if (hideMainWindow)
        {
            _shell.HideMainWindow();
        }

        var outcome = await _pasteService.CopyAndPasteAsync(id, target);

        _logger.LogInformation("Colar: {Outcome} (programa de destino: {Process})",
            outcome, targetProcess ?? "nenhum");

        // Os piores casos avisam o usuário — nunca sumir em silêncio com um
        // "Colado" quando nada foi colado.
        string? message = outcome switch
        {
            PasteOutcome.Pasted => null,
            PasteOutcome.CopiedNoTarget => "Copiado. Não encontrei a janela anterior: use Ctrl+V onde quiser colar.",
            PasteOutcome.CopiedTargetElevated => "Copiado. O programa de destino roda como administrador e não aceita colagem automática: use Ctrl+V.",
            PasteOutcome.CopiedFocusFailed => "Copiado. Não consegui voltar à janela anterior: use Ctrl+V.",
            _ => "Copiado. Não consegui enviar o Ctrl+V: use Ctrl+V manualmente.",
        };

        // A plain success stays silent; only partial outcomes are raised, both to the current
        // window and through the shell.
        if (message is not null)
        {
            Notified?.Invoke(message);
            // The shell notification is shown as well because the main window may already be
            // hidden and unable to show the in-window message.
            _shell.Notify(message);
        }
    }, "colar o item");

    /// <summary>
    /// Salva o item (texto ou imagem) como arquivo escolhido pelo usuário, em vez de colar.
    /// O filtro do diálogo vem de <see cref="ExportNaming.FilterFor(ClipboardItemType)"/>.
    /// </summary>
    public Task ExportAsync(long id, string? suggestedExtension = null) => RunAsync(async () =>
    {
        // An id that no longer exists (deleted meanwhile) ends quietly, with no message.
        var item = await _history.GetAsync(id);
        if (item is null)
        {
            return;
        }

        // Por enquanto só texto e imagem vão para o disco; os demais tipos ficam bloqueados.
        if (item.Type is not (ClipboardItemType.Text or ClipboardItemType.Image))
        {
            Notified?.Invoke("Este tipo de item ainda não pode ser salvo em arquivo.");
            return;
        }

        string? path = _fileDialog.PickSavePath(
            "Salvar como",
            ExportNaming.SuggestFileName(item),
            ExportNaming.FilterFor(item.Type),
            suggestedExtension ?? ExportNaming.DefaultExtensionFor(item.Type));

        // A null path means the dialog was cancelled; nothing is written and nothing is announced.
        if (path is null)
        {
            return;
        }

        await _exporter.ExportAsync(id, path);
        Notified?.Invoke(string.Format("Salvo em {0}", Path.GetFileName(path)));
    }, "salvar o item em arquivo");

    /// <summary>Copia o bitmap de um item de imagem para a área de transferência como imagem.</summary>
    public Task CopyImageAsync(BitmapSource image) => RunAsync(async () =>
    {
        // Encoding runs off the UI thread; the bitmap must be readable from another thread
        // (frozen) for this to work.
        var bytes = await Task.Run(() => ImageEncoding.Encode(image, ".png"));
        await _clipboard.CopyImageAsync(bytes);
        Notified?.Invoke("Imagem copiada para a área de transferência");
    }, "copiar a imagem");

    /// <summary>Copia um texto qualquer para a área de transferência.</summary>
    public Task CopyTextAsync(string text) => RunAsync(async () =>
    {
        await _clipboard.CopyTextAsync(text);
        Notified?.Invoke("Texto copiado para a área de transferência");
    }, "copiar o texto");

    /// <summary>Salva uma imagem em PNG ou JPEG conforme a extensão escolhida no diálogo.</summary>
    public Task SaveImageAsync(long id, BitmapSource image) => RunAsync(async () =>
    {
        var item = await _history.GetAsync(id);
        if (item is null)
        {
            return;
        }

        await SaveImageAsync(ExportNaming.SuggestFileName(item), image);
    }, "salvar a imagem em arquivo");

    /// <summary>
    /// Salva a imagem do visualizador, sugerindo o nome recebido (ou "Imagem", se ele ficar vazio).
    /// </summary>
    public Task SaveImageAsync(string suggestedName, BitmapSource image) => RunAsync(async () =>
    {
        var path = _fileDialog.PickSavePath(
            "Salvar como",
            ExportNaming.Sanitize(suggestedName) is { Length: > 0 } safeName ? safeName : "Imagem",
            ExportNaming.ImageFilter,
            ".png");

        if (path is null)
        {
            return;
        }

        // Codificar uma imagem grande é trabalho de CPU; fica fora do dispatcher.
        var bytes = await Task.Run(() => ImageEncoding.Encode(image, Path.GetExtension(path)));

        await File.WriteAllBytesAsync(path, bytes);
        Notified?.Invoke(string.Format("Salvo em {0}", Path.GetFileName(path)));
    }, "salvar a imagem em arquivo");

    /// <summary>Executa a ação indicada pelo Enter sobre o item (cópia, exportação, etiqueta sugerida).</summary>
    public Task RunContextActionAsync(long id) => RunAsync(async () =>
    {
        var result = await _contextActions.ExecuteAsync(id);

        // Export results reuse ExportAsync with the payload as suggested extension; that nested
        // RunAsync reports its own errors, so none reach this wrapper.
        if (result.Kind == ContextActionKind.SaveAsFile)
        {
            await ExportAsync(id, result.Payload);
            return;
        }

        // Every other kind only reports the message produced by the context action service.
        Notified?.Invoke(result.Message);
    }, "executar a ação");

    public Task SetPinnedAsync(long id, bool pinned) => RunAsync(async () =>
    {
        await _history.SetPinnedAsync(id, pinned);
        Notified?.Invoke(pinned ? "Item fixado" : "Item desafixado");
    }, "alterar a fixação do item");

    /// <summary>Marca ou desmarca o item como favorito.</summary>
    public Task SetFavoriteAsync(long id, bool favorite) => RunAsync(async () =>
    {
        await _history.SetFavoriteAsync(id, favorite);
        Notified?.Invoke(favorite ? "Adicionado aos favoritos" : "Removido dos favoritos");
    }, "alterar o favorito");

    public Task SetCategoryAsync(long id, long? categoryId, string categoryName) => RunAsync(async () =>
    {
        await _history.SetCategoryAsync(id, categoryId);
        Notified?.Invoke(categoryId is null
            ? "Item movido para o Histórico (sem categoria)"
            : string.Format("Item categorizado em \"{0}\"", categoryName));
    }, "categorizar o item");

    /// <summary>Renomeia o item ("Renomear" do menu de contexto).</summary>
    public Task SetTitleAsync(long id, string title) =>
        RunAsync(() => _history.SetTitleAsync(id, title), "salvar o título");

    public Task DeleteAsync(long id) => RunAsync(async () =>
    {
        await _history.DeleteAsync(id);
        Notified?.Invoke("Item movido para a lixeira");
    }, "excluir o item");

    public Task RestoreAsync(long id) => RunAsync(async () =>
    {
        await _history.RestoreAsync(id);
        Notified?.Invoke("Item restaurado");
    }, "restaurar o item");

    public Task DeleteForeverAsync(long id) => RunAsync(async () =>
    {
        // Declining the prompt returns without any message; the item stays in the trash.
        if (!_prompt.Confirm("Excluir este item definitivamente? Esta ação não pode ser desfeita.", "ClipManager"))
        {
            return;
        }

        await _history.DeletePermanentlyAsync(id);
        Notified?.Invoke("Item excluído definitivamente");
    }, "excluir o item");

    public Task EmptyTrashAsync() => RunAsync(async () =>
    {
        if (!_prompt.Confirm("Esvaziar a lixeira? Os itens serão excluídos definitivamente.", "ClipManager"))
        {
            return;
        }

        await _history.EmptyTrashAsync();
        Notified?.Invoke("Lixeira esvaziada");
    }, "esvaziar a lixeira");

    /// <summary>
    /// Every public action goes through here, so no exception escapes to the UI caller; the
    /// returned task always completes successfully.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string description)
    {
        try
        {
            await action();
        }
        catch (UserMessageException ex)
        {
            // UserMessageException carries text meant for the user and is shown as is, without
            // logging.
            Notified?.Invoke(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao {Action}", description);
            // Anything else is logged with its stack and the user gets a generic sentence built
            // from the action description, e.g. "Não foi possível copiar o item.".
            Notified?.Invoke(string.Format("Não foi possível {0}.", description));
        }
    }
}
