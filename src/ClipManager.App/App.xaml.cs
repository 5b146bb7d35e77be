/*
 * Runs the WPF application's lifetime. It lets only one process run, sets up Serilog file logging
 * and builds a generic host that holds every service as a singleton. Startup maintenance then runs
 * in a fixed order before the tray, controllers, hosted services and window come up. The fields
 * set in OnStartup are shared with the exception handlers and OnExit. On exit, OnExit disposes
 * UI-side services, stops the host with a time limit, then releases the single-instance guard and
 * flushes the log.
 */
using System.IO;
using System.Text;
using System.Windows.Threading;
using ClipManager.App.Services;
using ClipManager.App.ViewModels;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Services;
using ClipManager.Data;
using ClipManager.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace ClipManager.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held for the whole process life and released in OnExit's finally block, so a later process
    /// can become the first instance.
    /// </summary>
    private SingleInstanceGuard? _singleInstance;
    private IHost? _host;
    private ITrayService? _tray;
    private Microsoft.Extensions.Logging.ILogger? _logger;

    /// <summary>
    /// Because this is async void, each await resumes on the UI dispatcher. Any exception from the
    /// startup steps lands in the catch below and ends the app with exit code 1.
    /// </summary>
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // O SingleInstanceGuard roda antes de tudo: um segundo processo mostra a janela do primeiro e sai.
        _singleInstance = SingleInstanceGuard.Acquire();
        if (!_singleInstance.IsFirstInstance)
        {
            // A second process hands off to the first and quits before any logging or host exists,
            // so it leaves nothing in the log files.
            _singleInstance.SignalExisting();
            _singleInstance.Dispose();
            Shutdown();
            return;
        }

        // Created outside the try so the failure message in the catch can still point to
        // LogsDirectory.
        var paths = new AppPaths();
        try
        {
            paths.EnsureCreated();

            // Must run before BuildHost, which passes Log.Logger to AddSerilog. Files roll daily
            // or at 1024*1024*1024 = 1,073,741,824 bytes, and only 14 are kept. UTF8Encoding(true)
            // writes a byte-order mark.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    path: Path.Combine(paths.LogsDirectory, "clipmanager-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    encoding: new UTF8Encoding(true),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            _host = BuildHost(paths);
            // Until this line, failures can only reach the static Log, as the catch block does.
            _logger = _host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ClipManager");

            _logger.LogInformation("ClipManager iniciando");

            // Exceções não tratadas: registrar e continuar quando possível.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // These handlers use _logger?. because they can fire during shutdown, after the logger
            // may be gone.
            AppDomain.CurrentDomain.UnhandledException += (_, args) => _logger?.LogCritical(
                args.ExceptionObject as Exception, "Exceção não tratada (AppDomain)");
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                _logger?.LogError(args.Exception, "Exceção em task não observada");
                // Marking the exception observed stops the unobserved task exception from
                // escalating any further.
                args.SetObserved();
            };

            // Order matters: the schema must be migrated before repositories run, and settings
            // must be initialized before Current is read for TrashRetentionDays and
            // DefaultTargetId.
            await _host.Services.GetRequiredService<DatabaseMigrator>().MigrateAsync();
            await _host.Services.GetRequiredService<ISettingsService>().InitializeAsync();
            await _host.Services.GetRequiredService<ImageRepairService>().RunOnceAsync();
            await _host.Services.GetRequiredService<IClipboardHistoryService>().MaintenanceAsync(includeOrphanScan: true);
            await _host.Services.GetRequiredService<INoteService>().PurgeTrashAsync(
                _host.Services.GetRequiredService<ISettingsService>().Current.TrashRetentionDays);

            // Tema escuro do app segue o Windows (quando "Automático").
            _host.Services.GetRequiredService<ThemeService>().Start();

            var catalog = _host.Services.GetRequiredService<CategoryCatalog>();
            await catalog.RefreshAsync();

            var appSettings = _host.Services.GetRequiredService<ISettingsService>().Current;
            // 0 means no default target. The id is applied only if the refreshed catalog still
            // holds it, so an id from a deleted category is ignored.
            if (appSettings.DefaultTargetId != 0
                && catalog.Categories.Any(c => c.Id == appSettings.DefaultTargetId))
            {
                _host.Services.GetRequiredService<ICaptureState>().TargetCategoryId = appSettings.DefaultTargetId;
            }

            // Se o caminho do executável mudou (reinstalar/mover), a inicialização anterior vira fantasma.
            _host.Services.GetRequiredService<IStartupService>().EnsureCurrentPath();

            var shell = _host.Services.GetRequiredService<AppShell>();
            var window = _host.Services.GetRequiredService<MainWindow>();
            // The shell needs the window reference before ShowMainWindow or the single-instance
            // callback can show it.
            shell.MainWindow = window;

            _tray = _host.Services.GetRequiredService<ITrayService>();
            _tray.Show();

            // These controllers are set up before the host starts, so they are ready when hosted
            // services begin producing events.
            _host.Services.GetRequiredService<QuickPopupController>().Initialize();
            _host.Services.GetRequiredService<SettingsController>().Initialize();

            // StartAsync launches the hosted services, including ClipboardCaptureCoordinator, only
            // after all earlier setup. The single-instance callback registered next may run off
            // the UI thread, so it uses Dispatcher.BeginInvoke to reach the window.
            await _host.StartAsync();

            // Outra tentativa de _outro exe_ (ex.: segundo clique no atalho) abre esta janela.
            _singleInstance.StartListening(() =>
                Dispatcher.BeginInvoke(new Action(shell.ShowMainWindow)));

            // Flags are matched case-insensitively. If both are given, --tray wins because it is
            // checked first.
            if (e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
            {
                // Só o tray (início automático): nenhuma janela aparece até o usuário abrir.
            }
            else if (e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase))
            {
                // Minimized is set before Show so the window never flashes at normal size.
                window.WindowState = System.Windows.WindowState.Minimized;
                window.Show();
            }
            else
            {
                shell.ShowMainWindow();
            }
        }
        catch (Exception ex)
        {
            // Falha fatal de inicialização.
            Log.Fatal(ex, "Falha na inicialização");
            // Shown after Log.Fatal so the logs directory it names already holds the details.
            System.Windows.MessageBox.Show(
                $"Não foi possível iniciar o ClipManager.\n\n{ex.Message}\n\nDetalhes em: {paths.LogsDirectory}",
                "ClipManager",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }

    /// <summary>
    /// Every registration is a singleton, so each service resolved here and in OnExit is the one
    /// shared instance.
    /// </summary>
    private static IHost BuildHost(AppPaths paths)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // dispose: false keeps host disposal from closing the static logger, which OnExit closes
        // itself with Log.CloseAndFlush.
        builder.Logging.AddSerilog(Log.Logger, dispose: false);

        var services = builder.Services;
        services.AddSingleton(paths);
        services.AddSingleton(TimeProvider.System);

        // Dados
        services.AddSingleton<SqliteConnectionFactory>();
        services.AddSingleton<DatabaseMigrator>();
        services.AddSingleton<IClipboardRepository, ClipboardRepository>();
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<IImageStorageService, ImageStorageService>();
        services.AddSingleton<ImageRepairService>();

        // Core
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IClipboardHistoryService, ClipboardHistoryService>();
        services.AddSingleton<ICategoryRepository, CategoryRepository>();
        services.AddSingleton<INoteRepository, NoteRepository>();
        services.AddSingleton<INoteService, NoteService>();
        services.AddSingleton<ICategoryService, CategoryService>();
        services.AddSingleton<ICaptureState, CaptureState>();
        services.AddSingleton<IInternalWriteTracker, InternalWriteTracker>();
        services.AddSingleton<IClipboardCaptureService, ClipboardCaptureService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IClipboardPasteService, ClipboardPasteService>();
        services.AddSingleton<IClipboardExportService, ClipboardExportService>();

        // Windows
        services.AddSingleton<ClipboardThread>();
        services.AddSingleton<ISourceAppResolver, SourceAppResolver>();
        services.AddSingleton<IClipboardMonitor, ClipboardMonitorService>();
        services.AddSingleton<IClipboardReader, ClipboardReader>();
        services.AddSingleton<IClipboardWriter, ClipboardWriter>();
        services.AddSingleton<IHotkeyService, HotkeyService>();
        services.AddSingleton<IWindowFocusService, WindowFocusService>();
        services.AddSingleton<IPasteService, PasteService>();
        services.AddSingleton<IStartupService, StartupService>();
        services.AddSingleton<IShellLauncher, ShellLauncher>();
        services.AddSingleton<ContextActionService>();
        // Runs only when _host.StartAsync is called in OnStartup, not when the host is built.
        services.AddHostedService<ClipboardCaptureCoordinator>();

        // App
        services.AddSingleton<AppShell>();
        // Forwards IAppShell to the same AppShell instance instead of creating a second singleton.
        services.AddSingleton<IAppShell>(sp => sp.GetRequiredService<AppShell>());
        services.AddSingleton<IUserPrompt, MessageBoxPrompt>();
        services.AddSingleton<INoteFolderDialog, NoteFolderDialog>();
        services.AddSingleton<IFileDialogService, FileDialogService>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<SettingsController>();
        services.AddSingleton<CategoryCatalog>();
        services.AddSingleton<ITrayService, TrayService>();
        services.AddSingleton<ThumbnailCache>();
        services.AddSingleton<ItemActions>();
        services.AddSingleton<PreviewService>();
        services.AddSingleton<QuickPopupViewModel>();
        services.AddSingleton<QuickPopupController>();
        services.AddSingleton<ItemDetailsViewModel>();
        services.AddSingleton<NoteEditorViewModel>();
        services.AddSingleton<NotesViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();

        return builder.Build();
    }

    /// <summary>
    /// Marking the exception handled keeps the UI alive instead of letting the exception end the
    /// process.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _logger?.LogError(e.Exception, "Exceção não tratada na UI");
        // UI viva após a exceção.
        e.Handled = true;
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _logger?.LogInformation("ClipManager encerrando");
        try
        {
            // The tray is disposed first so its icon disappears at once. The services below are
            // disposed by hand before the host.
            _tray?.Dispose();
            // Pending note edits are flushed while the host and its repositories are still alive.
            // GetService with ?. allows for a host that was never built.
            _host?.Services.GetService<NotesViewModel>()?.FlushOnExit();
            _host?.Services.GetService<SettingsController>()?.Dispose();
            _host?.Services.GetService<SettingsViewModel>()?.Dispose();
            _host?.Services.GetService<ThemeService>()?.Dispose();
            _host?.Services.GetService<QuickPopupController>()?.Dispose();
            _host?.Services.GetService<QuickPopupViewModel>()?.Dispose();
            _host?.Services.GetService<MainViewModel>()?.Dispose();
            _host?.Services.GetService<CategoryCatalog>()?.Dispose();
            if (_host is not null)
            {
                // StopAsync runs on a pool thread so its continuations do not need the UI thread
                // that is blocked in GetResult. The 3-second limit stops a slow hosted service
                // from hanging exit.
                Task.Run(() => _host.StopAsync(TimeSpan.FromSeconds(3))).GetAwaiter().GetResult();
                _host.Dispose();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao encerrar");
        }
        finally
        {
            // Runs even if disposal throws, so the guard is always released and buffered log
            // events are written.
            _singleInstance?.Dispose();
            Log.CloseAndFlush();
        }

        base.OnExit(e);
    }
}
