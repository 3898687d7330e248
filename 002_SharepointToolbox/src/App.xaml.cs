/*
 * Starts the desktop application by hand instead of through an XAML-generated entry point. It sets
 * up a logger that writes to a file, builds and starts a generic host whose container
 * `RegisterServices` fills, and applies the saved language and theme. Only then does it resolve
 * the main window and reload the logger so that log events also reach that window's log panel. It
 * then installs handlers for exceptions that nothing else catches, shows the window and runs the
 * dispatcher loop until the application shuts down. The order matters: settings come before any
 * window exists, and the panel sink needs the built window.
 */
using System;
using System.Threading.Tasks;
using Serilog.Core;
using Serilog.Events;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SharepointToolbox.Infrastructure.Auth;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Localization;
using SharepointToolbox.Infrastructure.Logging;
using SharepointToolbox.Core.Models;
using Microsoft.Extensions.Hosting;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;
using SharepointToolbox.Views.Dialogs;
using SharepointToolbox.Views.Tabs;
using System.IO;
using System.Windows.Documents;
using System.Windows.Controls;
namespace SharepointToolbox;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// WPF needs a single-threaded apartment on the thread that creates its windows and runs the
    /// dispatcher.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The host writes to the daily log file from the start. The on-screen panel sink is added
        // further down, once the main window exists, so anything logged before that appears only
        // in the file. The host's loggers follow the static logger, so they get the panel too.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SharepointToolbox", "logs", "app-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateBootstrapLogger();
        // With no arguments, `UseSerilog` routes the host's logging through the static
        // `Log.Logger`, which at this point is the reloadable bootstrap logger.
        using var host = Host.CreateDefaultBuilder(args)
            .UseSerilog()
            .ConfigureServices(RegisterServices)
            .Build();

        // Starting the host makes the container usable; `using` disposes it after `app.Run`
        // returns.
        host.Start();

        // Restore persisted language preference before any window is constructed.
        try
        {
            var settingsSvc = host.Services.GetRequiredService<SettingsService>();
            // Blocks on the asynchronous read because `Main` is synchronous and no dispatcher loop
            // is running yet.
            var startupSettings = settingsSvc.GetSettingsAsync().GetAwaiter().GetResult();
            // An empty or blank `Lang` keeps the default culture.
            if (!string.IsNullOrWhiteSpace(startupSettings.Lang))
            {
                // A culture name that `CultureInfo` does not recognise throws
                // `CultureNotFoundException`, which the catch below turns into a warning.
                TranslationSource.Instance.CurrentCulture =
                    new System.Globalization.CultureInfo(startupSettings.Lang);
            }
        }
        catch (Exception ex)
        {
            // A settings failure does not stop startup; the application continues in its default
            // language.
            Log.Warning(ex, "Failed to apply persisted language at startup");
        }

        var app = new App();
        // Loads the resources declared in App.xaml, so they exist before the theme below is
        // applied.
        app.InitializeComponent();

        // Restore persisted theme before the main window is constructed.
        try
        {
            var themeManager = host.Services.GetRequiredService<ThemeManager>();
            var settingsSvc = host.Services.GetRequiredService<SettingsService>();
            // Reads the settings a second time, so a failure in the language block does not
            // prevent the theme from being applied.
            var startSettings = settingsSvc.GetSettingsAsync().GetAwaiter().GetResult();
            themeManager.ApplyFromString(startSettings.Theme);
        }
        catch (Exception ex)
        {
            // As with the language, a failure here leaves the default theme and startup continues.
            Log.Warning(ex, "Failed to apply persisted theme at startup");
        }

        // `MainWindow` is a singleton, so this instance, with all its tab views, is the one the
        // container hands out everywhere. It has to exist before the reload because the panel sink
        // needs its `RichTextBox`.
        var mainWindow = host.Services.GetRequiredService<MainWindow>();

        // Configure Serilog with log panel sink; the loggers already handed out follow the reload.
        ((Serilog.Extensions.Hosting.ReloadableLogger)Log.Logger).Reload(cfg => cfg
            .WriteTo.File(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SharepointToolbox", "logs", "app-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Sink(new LogPanelSink(mainWindow.GetLogPanel()), LogEventLevel.Verbose));

        // Handle UI-thread exceptions
        app.DispatcherUnhandledException += (s, e) =>
        {
            // Logs the full exception before the message box shows only its message.
            Log.Fatal(e.Exception, "Unhandled UI exception");
            System.Windows.MessageBox.Show(
                $"A fatal error occurred:\n{e.Exception.Message}\n\nCheck log for details.",
                "Fatal Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            // Marking the exception handled keeps the application running instead of letting the
            // dispatcher end it.
            e.Handled = true;
        };

        // Handle unobserved task exceptions
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            // Raised from the finalizer thread when a faulted task's exception was never read.
            Log.Fatal(e.Exception, "Unobserved task exception");
            // Marks the exception as observed so the runtime does not escalate it further.
            e.SetObserved();
        };

        app.MainWindow = mainWindow;
        // Setting the window to visible shows it before `Run` starts the dispatcher loop.
        app.MainWindow.Visibility = System.Windows.Visibility.Visible;
        // Blocks until the application shuts down.
        app.Run();
    }

    /// <summary>
    /// Singletons hold state shared for the whole session, such as the JSON-file repositories,
    /// sessions, settings, theme and main window. Transients give a new instance on each
    /// resolution, so each view gets its own view model and services.
    /// </summary>
    internal static void RegisterServices(HostBuilderContext ctx, IServiceCollection services)
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SharepointToolbox");

        // The factory lambdas defer creating each repository until it is first resolved. The paths
        // put every data file under the roaming ApplicationData folder.
        services.AddSingleton(_ => new ProfileRepository(Path.Combine(appData, "profiles.json")));
        services.AddSingleton(_ => new SettingsRepository(Path.Combine(appData, "settings.json")));
        services.AddSingleton(_ => new BrandingRepository(Path.Combine(appData, "branding.json")));
        services.AddSingleton<IBrandingService, BrandingService>();
        services.AddTransient<IGraphUserDirectoryService, GraphUserDirectoryService>();

        services.AddSingleton<MsalClientFactory>();
        services.AddSingleton<SessionManager>();
        // Forwards the interface to the concrete singleton so both resolve to one
        // `SessionManager`; a separate registration would create a second instance with its own
        // state.
        services.AddSingleton<ISessionManager>(sp => sp.GetRequiredService<SessionManager>());
        services.AddSingleton<ProfileService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ThemeManager>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddTransient<ProfileManagementViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ProfileManagementDialog>();
        services.AddTransient<SettingsView>();

        services.AddTransient<IStorageService, StorageService>();
        services.AddTransient<StorageCsvExportService>();
        services.AddTransient<StorageHtmlExportService>();

        services.AddTransient<StorageViewModel>();
        services.AddTransient<StorageView>();

        // Search Files feature
        services.AddTransient<ISearchService, SearchService>();
        services.AddTransient<SearchCsvExportService>();
        services.AddTransient<SearchHtmlExportService>();
        services.AddTransient<SearchViewModel>();
        services.AddTransient<SearchView>();

        // Duplicates feature
        services.AddTransient<IDuplicatesService, DuplicatesService>();
        services.AddTransient<DuplicatesHtmlExportService>();
        services.AddTransient<DuplicatesCsvExportService>();
        services.AddTransient<DuplicatesViewModel>();
        services.AddTransient<DuplicatesView>();

        // Version cleanup feature
        services.AddTransient<IVersionCleanupService, VersionCleanupService>();
        services.AddTransient<VersionCleanupHtmlExportService>();
        services.AddTransient<VersionCleanupViewModel>();
        services.AddTransient<VersionCleanupView>();

        // Permissions feature
        services.AddTransient<ISystemGroupTargetResolver, SystemGroupTargetResolver>();
        services.AddTransient<IPermissionsService, PermissionsService>();
        services.AddTransient<ISiteListService, SiteListService>();
        services.AddTransient<CsvExportService>();
        services.AddTransient<HtmlExportService>();
        services.AddTransient<PermissionsViewModel>();
        services.AddTransient<PermissionsView>();
        // Registers a factory delegate because the tenant profile is known only at runtime. Each
        // call builds a new dialog with a freshly resolved `ISiteListService` for the given
        // profile.
        services.AddTransient<Func<TenantProfile, SitePickerDialog>>(sp =>
            profile => new SitePickerDialog(sp.GetRequiredService<ISiteListService>(), profile));

        // Shared services
        var templatesDir = Path.Combine(appData, "templates");
        // `templatesDir` is captured when services are registered and passed to the repository
        // when it is first resolved.
        services.AddSingleton(_ => new TemplateRepository(templatesDir));
        services.AddSingleton<GraphClientFactory>();
        services.AddTransient<ICsvValidationService, CsvValidationService>();
        services.AddTransient<BulkResultCsvExportService>();

        // File Transfer
        services.AddTransient<IFileTransferService, FileTransferService>();
        services.AddTransient<TransferViewModel>();
        services.AddTransient<TransferView>();

        // Bulk Members
        services.AddTransient<IBulkMemberService, BulkMemberService>();
        services.AddTransient<BulkMembersViewModel>();
        services.AddTransient<BulkMembersView>();

        // Bulk Sites
        services.AddTransient<IBulkSiteService, BulkSiteService>();
        services.AddTransient<BulkSitesViewModel>();
        services.AddTransient<BulkSitesView>();

        // Templates Tab
        services.AddTransient<ITemplateService, TemplateService>();
        services.AddTransient<TemplatesViewModel>();
        services.AddTransient<TemplatesView>();

        // Folder Structure
        services.AddTransient<IFolderStructureService, FolderStructureService>();
        services.AddTransient<FolderStructureViewModel>();
        services.AddTransient<FolderStructureView>();

        // Group resolution, ownership elevation and app registration
        services.AddTransient<ISharePointGroupResolver, SharePointGroupResolver>();
        services.AddTransient<IOwnershipElevationService, OwnershipElevationService>();
        services.AddSingleton<IAppRegistrationService, AppRegistrationService>();

        // User Access Audit
        services.AddTransient<IUserAccessAuditService, UserAccessAuditService>();
        services.AddTransient<IGraphUserSearchService, GraphUserSearchService>();
        services.AddTransient<UserAccessCsvExportService>();
        services.AddTransient<UserAccessHtmlExportService>();
        services.AddTransient<UserAccessAuditViewModel>();
        services.AddTransient<UserAccessAuditView>();

        // Registered as a singleton so that `Main` and any later resolution share the window that
        // owns the log panel.
        services.AddSingleton<MainWindow>();
    }
}
