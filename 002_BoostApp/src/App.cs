using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Services;
using Boost.App.Documentation;
using Boost.App.Reports;
using Boost.App.Reports.EnterpriseManager;
using Boost.App.Reports.MarginReview;
using Boost.App.Stocktake.Reporting;
using Boost.App.Stocktake.Services;
using Boost.App.Stocktake.Shell;
using Boost.App.Stocktake.Views;
using Boost.App.Tools;
using Boost.App.Tools.InventoryMaintenance;
using Boost.App.UI.Windows;
using Boost.App.UI.Components;
using Boost.App.UI.Components.Charts;
using Boost.App;
using Boost.App.Stocktake;
using Boost.Deployment;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Boost.App.Core.Models;
using Boost.App.Core.Logging;
using SplashScreen = Boost.App.UI.Windows.SplashScreen;

namespace Boost.App;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private static Mutex? _mutex;
    
    // The in-use lock on the resolved install root, held for the whole run and
    // released when the application exits.
    private InUseLock? _inUseLock;
    private MainWindowContainer? _mainWindowContainer;

    // True while a return to the login screen is closing the main window. The
    // window's Closed handler must then keep the process alive for the fresh
    // login window instead of shutting the application down.
    private bool _returningToLogin;
    private IServiceProvider? ServiceProvider { get; set; }
    private IConfiguration? Configuration { get; set; }
    private static readonly IDeployLog StartupLog = CreateStartupLog();
    private SplashScreen? _splashScreen;

    /// <summary>
    /// Builds the startup log: a per-user textual session log in the shared
    /// directory's <c>logs/</c> folder, falling back to the local install directory when
    /// the shared location cannot be resolved at this early point. Also hands the file to
    /// <see cref="Boost.App.Core.Logging.AppLog"/> so the app logs to the same file.
    /// </summary>
    private static IDeployLog CreateStartupLog()
    {
        string logDirectory;
        try
        {
            logDirectory = SharedDirectoryProvider.GetSharedDirectoryPath("logs");
        }
        catch (Exception)
        {
            // The shared directory may not be reachable this early in startup; falling back keeps
            // logging working.
            logDirectory = Path.Combine(AppContext.BaseDirectory, "logs");
        }

        // One file per Windows user, so users sharing the same log directory do not write into
        // each other's log.
        string logPath = Path.Combine(logDirectory, $"boost-{Environment.UserName}.log");
        FileDeployLog log = new FileDeployLog(logPath);
        // AppLog writes to the same file from here on, so startup and the rest of the app share
        // one log.
        AppLog.Initialize(log, logPath);
        return log;
    }

    /// <summary>
    /// Writes an environment banner to the session log at startup, so the per-user log
    /// identifies the version, machine, OS and locale it came from.
    /// </summary>
    private void WriteStartupBanner()
    {
        // The offset is taken for the current time, so daylight saving is included; for UTC-3:30,
        // sign is "-" and the banner shows "UTC-03:30".
        TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        TimeSpan absolute = offset.Duration();

        StartupLog.Info(new string('=', 70));
        StartupLog.Info($"Boost {GetType().Assembly.GetName().Version} starting");
        StartupLog.Info($"  Base directory: {AppContext.BaseDirectory}");
        StartupLog.Info($"  User:           {Environment.UserName} on {Environment.MachineName}");
        StartupLog.Info($"  OS:             {Environment.OSVersion} ({RuntimeInformation.OSArchitecture})");
        StartupLog.Info($"  Runtime:        {RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})");
        StartupLog.Info($"  Culture:        {System.Globalization.CultureInfo.CurrentCulture.Name}");
        StartupLog.Info($"  Timezone:       {TimeZoneInfo.Local.Id} (UTC{sign}{absolute.Hours:00}:{absolute.Minutes:00})");
        StartupLog.Info($"  Log file:       {AppLog.FilePath}");
    }

    /// <summary>
    /// Wires process-wide exception handlers so background-thread and unobserved-task failures
    /// are written to the disk log instead of vanishing.
    /// </summary>
    private static void RegisterGlobalExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                AppLog.Error($"Unhandled exception on a background thread (terminating: {args.IsTerminating})", ex);
            else
                AppLog.Error($"Unhandled non-exception throw on a background thread " +
                    $"(terminating: {args.IsTerminating}): {args.ExceptionObject}");
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("Unobserved task exception", args.Exception);
            // Marking it observed keeps an unobserved task exception from escalating once it is
            // logged.
            args.SetObserved();
        };
    }

    /// <summary>
    /// The name is built from DeploymentIdentity.Name, so DeploymentIdentity.Initialize must have
    /// run before any mutex is created.
    /// </summary>
    private static string GetMutexName() => $"Boost_Deployment_{DeploymentIdentity.Name}";

    public static T GetService<T>() where T : notnull
    {
        // Throws until InitializeApplicationAsync has built the provider; only call after startup
        // reaches services.
        return ((App)Current).ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>
    /// Releases and disposes the single-instance mutex so another instance can
    /// acquire it. Safe to call more than once.
    /// </summary>
    public static void ReleaseMutexAndShutdown()
    {
        if (_mutex == null)
            return;

        try
        {
            // ReleaseMutex throws when the calling thread does not own the mutex; that is ignored
            // so disposal still happens.
            _mutex.ReleaseMutex();
        }
        catch { }

        try
        {
            _mutex.Dispose();
        }
        catch { }

        _mutex = null;
    }

    private static Task<bool> SetupAndValidateCredentials()
    {
        if (SqlCredentialManager.CredentialsExist())
        {
            return Task.FromResult(true);
        }

        // Hide the startup splash while the credentials dialog owns the screen;
        // it is shown again once the dialog succeeds.
        HideStartupSplash();

        SqlCreds credsForm = new();
        WindowPositionManager.CenterOnLaunchMonitor(credsForm);

        bool? result = credsForm.ShowDialog();
        if (result != true)
        {
            return Task.FromResult(false);
        }

        // Restored only on success; on cancel startup stops, and the splash is left hidden.
        RestoreStartupSplash();

        return Task.FromResult(true);
    }

    /// <summary>
    /// Builds an HttpClient whose requests pass first through BearerTokenHandler, then through
    /// SessionExpiryHandler, then through a plain HttpClientHandler.
    /// </summary>
    private static HttpClient CreateSessionAwareHttpClient(IServiceProvider serviceProvider)
    {
        // BearerTokenHandler is outer and supplies the token; SessionExpiryHandler
        // is inner.
        SessionExpiryHandler inner = new(serviceProvider)
        {
            InnerHandler = new HttpClientHandler()
        };

        return new HttpClient(CreateBearerTokenHandler(serviceProvider, inner));
    }

    private static BearerTokenHandler CreateBearerTokenHandler(IServiceProvider serviceProvider, HttpMessageHandler innerHandler)
    {
        // The token is read on each request, not captured here, so a client built before login
        // sends the token once the user signs in.
        return new BearerTokenHandler(() => serviceProvider.GetRequiredService<IAuthenticationService>().CurrentToken)
        {
            InnerHandler = innerHandler
        };
    }

    /// <summary>
    /// Hides the launch-monitor startup splash before another window takes the screen.
    /// It is restored (see <see cref="RestoreStartupSplash"/>) once that window closes,
    /// so the user keeps seeing app startup progress. No-op when the splash is not present.
    /// </summary>
    internal static void HideStartupSplash()
    {
        ((App)Current)._splashScreen?.Hide();
    }

    /// <summary>
    /// Shows the launch-monitor startup splash again after a blocking window closes,
    /// resuming the startup progress view. Pairs with <see cref="HideStartupSplash"/>.
    /// No-op when the splash is not present.
    /// </summary>
    internal static void RestoreStartupSplash()
    {
        ((App)Current)._splashScreen?.Show();
    }

    /// <summary>
    /// async void: exceptions have to be caught here, since nothing awaits this method.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        try
        {
            // The banner comes first so every later failure in the log follows the environment it
            // ran in.
            WriteStartupBanner();
            RegisterGlobalExceptionHandlers();

            DataGridHeaderMinWidth.Register();
            DataGridHeaderPaintOrder.Register();
            KeyboardFocusOutline.Register();
            DataGridColumnLayout.RegisterResizeTracking();
            DataGridHtmlClipboard.Register();
            WindowPositionManager.CaptureLaunchMonitor();

            // When this process runs from a versioned store, take the in-use lock
            // on its install root before anything else touches it.
            if (SharedDirectoryProvider.ResolveVersionStoreRoot(AppContext.BaseDirectory) != null)
            {
                // TrimEnd removes the trailing separator that BaseDirectory carries, so the lock
                // is taken on the directory path itself.
                _inUseLock = InUseLock.TryAcquire(
                    AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            }

            ChartEngine.EnsureInitialized();

            // Fail fast if the deployment name is missing or malformed, before any UI,
            // mutex or storage access happens; every storage and mutex name below is built
            // from it.
            string? identityError = DeploymentIdentity.Initialize();
            if (identityError != null)
            {
                BoostMessageBox.Show(identityError, "Configuration Error", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                Current.Shutdown();
                return;
            }

            // Check for single instance (named per deployment so two deployments can coexist)
            bool isNewInstance;
            try
            {
                // initiallyOwned is true, so an instance that creates the mutex owns it until exit
                // or handoff.
                _mutex = new Mutex(true, GetMutexName(), out isNewInstance);
            }
            catch (Exception)
            {
                // If we can't create/acquire the mutex, treat it as another instance
                isNewInstance = false;
            }

            if (!isNewInstance)
            {
                BoostMessageBox.Show(
                    $"Boost ({DeploymentIdentity.Name}) is already running.",
                    "Notice",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);

                if (_mutex != null)
                {
                    try
                    {
                        // When the mutex already existed this process does not own it; the release
                        // throws and is ignored.
                        _mutex.ReleaseMutex();
                    }
                    catch
                    {
                        // ignore
                    }

                    _mutex.Dispose();
                    _mutex = null;
                }

                // Shutdown goes through OnExit; _mutex is already null there, so the release block
                // is skipped.
                Current.Shutdown();
                return;
            }

            // Merge the settings template into the live settings file; a failure
            // stops startup with the reason.
            try
            {
                AppSettingsTemplateMerger merger = new();
                merger.MergeIfNeeded();
            }
            catch (FileNotFoundException fnf)
            {
                BoostMessageBox.Show(fnf.Message, "Configuration Error",
                    BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                Current.Shutdown();
                return;
            }
            catch (InvalidDataException yamlEx)
            {
                BoostMessageBox.Show(yamlEx.Message, "Configuration Error",
                    BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                Current.Shutdown();
                return;
            }
            catch (IOException ioEx)
            {
                BoostMessageBox.Show(ioEx.Message, "Configuration Error",
                    BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                Current.Shutdown();
                return;
            }
            catch (InvalidOperationException opEx)
            {
                BoostMessageBox.Show($"Internal error: {opEx.Message}", "Configuration Error",
                    BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                Current.Shutdown();
                return;
            }

            // Show startup splash
            _splashScreen = SplashScreen.ShowSplashScreen("Checking for updates...");

            // True means another process has started and will own the app; this one only exits.
            if (await RunLayoutTransitionAsync())
            {
                Current.Shutdown();
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                _splashScreen.UpdateLoadingMessage("Initializing...");
            });

            // Initialize application async
            await InitializeApplicationAsync();

            // Runs even after InitializeApplicationAsync has requested shutdown; Shutdown is
            // queued and does not stop this await chain.
            await InitializeAuthenticationAsync();
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    /// <summary>
    /// Decides whether this install still needs the layout transition and, when it does,
    /// either runs it or hands off to the launcher. Any failure is logged and startup
    /// continues normally.
    /// </summary>
    /// <returns>
    /// True when another process has been started and this process must exit now; false
    /// when startup should continue.
    /// </returns>
    private async Task<bool> RunLayoutTransitionAsync()
    {
        try
        {
            string runningDir = AppContext.BaseDirectory;
            // Development runs execute straight from bin/, not a versioned store layout.
            if (runningDir.Contains("\\bin\\Debug\\") || runningDir.Contains("\\bin\\Release\\"))
                return false;

            // A process already inside the versioned store has finished the transition and never
            // hands off again.
            bool runningFromVersionStore = SharedDirectoryProvider.ResolveVersionStoreRoot(AppContext.BaseDirectory) != null;
            if (runningFromVersionStore)
                return false;

            string root = SharedDirectoryProvider.GetSharedPath();
            string boostExe = Path.Combine(root, "Boost.exe");
            bool layoutMarkerExists = File.Exists(Path.Combine(root, ".layout-v2"));

            // The layout has already been transitioned: hand off to the launcher.
            if (layoutMarkerExists)
                return TryRelaunchViaLauncher(root, boostExe);

            // Read the update settings straight from the settings file; no
            // authenticated API client exists at this point.
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .SetBasePath(root)
                .AddJsonFile("AppSettings.json", optional: true)
                .Build();

            // A missing file or key leaves updates enabled.
            bool updatesEnabled = configuration.GetValue<bool>("UpdateSettings:Enabled", true);
            string? apiBaseUrl = configuration["AuthSettings:ApiBaseUrl"]?.TrimEnd('/');
            if (apiBaseUrl != null && apiBaseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                apiBaseUrl = apiBaseUrl[..^4];
            string checkUrl = configuration["UpdateSettings:CheckUrl"]
                              ?? (apiBaseUrl != null ? $"{apiBaseUrl}/api/applications.updates" : "https://updates.vendor.example/api/applications.updates");

            Version currentVersion = GetType().Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
            string currentVersionString = $"{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}";

            using HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            UpdateCheckResult? check;
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                UpdateApiClient updateClient = new UpdateApiClient(http);
                // A timeout or network failure throws into the outer catch, which logs it and lets
                // startup continue on the current layout.
                check = await updateClient.CheckAsync(checkUrl, "BOOST", currentVersionString, cts.Token);
            }

            TransitionDecision decision = LayoutTransition.Decide(
                layoutMarkerExists, runningFromVersionStore, updatesEnabled, check);

            switch (decision)
            {
                case TransitionDecision.None:
                    return false;

                case TransitionDecision.RelaunchViaLauncher:
                    return TryRelaunchViaLauncher(root, boostExe);

                case TransitionDecision.Transform:
                {
                    string launcherPath = Path.Combine(AppContext.BaseDirectory, "BoostLauncher.exe");
                    if (!File.Exists(launcherPath))
                    {
                        StartupLog.Error($"Layout transition: launcher payload not found at {launcherPath}.");
                        return false;
                    }

                    LayoutTransition transition = new LayoutTransition(root, http, StartupLog);
                    // The transition runs on the thread pool; progress text is posted back to the
                    // dispatcher because the splash belongs to the UI thread.
                    bool executed = await Task.Run(() => transition.TryExecute(
                        check: check!,
                        launcherSourcePath: launcherPath,
                        onProgress: status => Dispatcher.InvokeAsync(() => _splashScreen?.UpdateLoadingMessage(status))));

                    if (!executed)
                        return false;

                    // Restart from the root runtime copy.
                    return RelaunchFrom(boostExe, root);
                }

                default:
                    return false;
            }
        }
        catch (Exception ex)
        {
            StartupLog.Error($"Layout transition failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Hands a transitioned root to the launcher: starts <c>Boost.exe</c> from that root
    /// when it is not already this process; when it is, repairs the root launcher copy
    /// (<see cref="LayoutTransition.TryRepairRootLauncher"/>) and relaunches.
    /// </summary>
    private bool TryRelaunchViaLauncher(string root, string boostExe)
    {
        // Hand off only when the store holds a complete release and the root
        // runtime exists; otherwise continue startup here.
        if (new VersionStore(root).NewestComplete() == null || !File.Exists(boostExe))
            return false;

        // The paths are compared in full and ignoring case; launching the same executable again
        // would only loop.
        if (!string.Equals(
                Path.GetFullPath(Environment.ProcessPath ?? string.Empty),
                Path.GetFullPath(boostExe),
                StringComparison.OrdinalIgnoreCase))
        {
            return RelaunchFrom(boostExe, root);
        }

        // This process is the root runtime itself: repair the root launcher and
        // relaunch.
        string launcherPath = Path.Combine(AppContext.BaseDirectory, "BoostLauncher.exe");
        if (!File.Exists(launcherPath))
            return false;

        // The relaunch is attempted only when the repair succeeds.
        return LayoutTransition.TryRepairRootLauncher(root, launcherPath, StartupLog)
            && RelaunchFrom(boostExe, root);
    }

    /// <summary>
    /// Starts <paramref name="exePath"/> as a new process. The single-instance mutex is
    /// released first so the new instance can acquire it, and re-acquired when the
    /// start fails.
    /// </summary>
    private bool RelaunchFrom(string exePath, string workingDirectory)
    {
        // The mutex is released before Process.Start; the new instance would otherwise find it
        // held and report that Boost is already running.
        ReleaseMutexAndShutdown();
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception)
        {
            // Could not start the target; re-acquire the single-instance mutex and
            // continue startup here.
            try
            {
                // Nothing guarantees the mutex is owned again; if the new instance started after
                // all, this constructor still returns without error, and startup goes on either
                // way.
                _mutex = new Mutex(true, GetMutexName(), out _);
            }
            catch
            {
                // ignore
            }

            return false;
        }
    }

    private async Task InitializeApplicationAsync()
    {
        try
        {
            // Setup and validate credentials first
            bool credentialsValid = await Dispatcher.InvokeAsync(async () =>
                await SetupAndValidateCredentials()
            ).Result;

            // False means the user closed the credentials dialog without saving; startup stops
            // before any configuration or database access.
            if (!credentialsValid)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    Current.Shutdown();
                });
                return;
            }

            // Build configuration and initialize service provider
            await Task.Run(() =>
            {
                // Unlike the transition check, the file is required here and is reloaded when it
                // changes on disk.
                Configuration = new ConfigurationBuilder()
                    .SetBasePath(SharedDirectoryProvider.GetSharedPath())
                    .AddJsonFile("AppSettings.json", optional: false, reloadOnChange: true)
                    .Build();

                ServiceCollection services = new ServiceCollection();
                ConfigureServices(services);
                ServiceProvider = services.BuildServiceProvider();

                IAuthenticationService authSvc = ServiceProvider.GetRequiredService<IAuthenticationService>();
                // Both are set up once the provider exists and before any later step resolves
                // services that use them.
                TimezoneService.Initialize(authSvc);
                PrintPaperDefaults.Initialize(authSvc);
            });

            await Dispatcher.InvokeAsync(() =>
            {
                _splashScreen.UpdateLoadingMessage("Connecting to database...");
            });

            bool dbConnected = await Task.Run(async () =>
            {
                try
                {
                    DatabaseConnectionManager connectionManager =
                        ServiceProvider.GetRequiredService<DatabaseConnectionManager>();
                    return await connectionManager.InitializeConnectionAsync();
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        BoostMessageBox.Show($"Failed to connect to database: {ex.Message}", "Database Error",
                            BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                        Current.Shutdown();
                    });
                    return false;
                }
            });

            // On failure, the catch above has already shown the error and requested shutdown; a
            // plain false from the manager ends startup here without a message.
            if (!dbConnected)
                return;

            // Verify the connected ZENLAVO database is a release Boost supports, before we
            // touch the schema. DB access stays worker-side.
            await Dispatcher.InvokeAsync(() =>
            {
                _splashScreen.UpdateLoadingMessage("Verifying ZENLAVO compatibility...");
            });

            ZenlavoCompatibilityResult zenlavoCheck = await Task.Run(async () =>
            {
                IZenlavoVersionService zenlavoVersionService =
                    ServiceProvider.GetRequiredService<IZenlavoVersionService>();
                return await zenlavoVersionService.CheckAsync();
            });

            // Anything other than Compatible, including a version that could not be read, stops
            // startup before the migration touches the schema.
            if (zenlavoCheck.Compatibility != ZenlavoCompatibility.Compatible)
            {
                string message;
                string? detected = zenlavoCheck.DetectedVersion?.Trim();
                if (zenlavoCheck.Compatibility == ZenlavoCompatibility.TooOld)
                {
                    // An empty or whitespace-only detected version is left out of the message
                    // instead of being shown as "()".
                    string detectedPhrase = string.IsNullOrEmpty(detected)
                        ? "your ZENLAVO version"
                        : $"your ZENLAVO version ({detected})";
                    message = $"Boost has detected that {detectedPhrase} is out of date. Please contact support to " +
                        $"update your ZENLAVO installation to at least version {ZenlavoVersionService.MinimumVersionDisplay} before using Boost.";
                }
                else
                {
                    string foundPhrase = string.IsNullOrEmpty(detected) ? string.Empty : $" (found: {detected})";
                    message = $"Boost could not verify your ZENLAVO version{foundPhrase}. Please contact support to " +
                        $"confirm your installation is at least version {ZenlavoVersionService.MinimumVersionDisplay} before using Boost.";
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    BoostMessageBox.Show(message, "ZENLAVO Version", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                    Current.Shutdown();
                });
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                _splashScreen.UpdateLoadingMessage("Updating database...");
            });

            // A migration failure shows its message and requests shutdown, but the outer method
            // still goes on to the binding check; Shutdown only takes effect once the dispatcher
            // processes it.
            await Task.Run(async () =>
            {
                try
                {
                    DatabaseMigrationManager myDatabaseMigrationManager =
                        ServiceProvider.GetRequiredService<DatabaseMigrationManager>();
                    await myDatabaseMigrationManager.MigrateDatabase();
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        BoostMessageBox.Show($"Failed to initialize database: {ex.Message}", "Database Error",
                            BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                        Current.Shutdown();
                    });
                }
            });

            await Dispatcher.InvokeAsync(() =>
            {
                _splashScreen.UpdateLoadingMessage("Validating installation...");
            });

            // Checked after migration, so the binding is read from the migrated schema.
            bool bindingValid = await Task.Run(async () =>
            {
                IInstallationBindingService bindingSvc =
                    ServiceProvider.GetRequiredService<IInstallationBindingService>();
                return await bindingSvc.ValidateBindingAsync();
            });

            if (!bindingValid)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    BoostMessageBox.Show(
                        "Database HMAC value not configured or invalid. Contact help@support.example for assistance and provide a copy of this message.",
                        "Installation Error",
                        BoostMessageBoxType.Error,
                        BoostMessageBoxButtons.OK);
                    Current.Shutdown();
                });
            }
        }
        catch (Exception ex)
        {
            HandleException(new InvalidOperationException("Failed to initialize application.", ex));
        }
    }

    private void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(Configuration!);
        services.AddSingleton<IDeployLog>(StartupLog);
        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(new Boost.App.Core.Logging.DeployLogLoggerProvider(StartupLog));
        });
        services.AddSingleton<DatabaseConnectionManager>();
        // This plain client has the bearer token but no session-expiry handling, unlike the
        // clients built by CreateSessionAwareHttpClient.
        services.AddSingleton(sp => new HttpClient(CreateBearerTokenHandler(sp, new HttpClientHandler())));
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        // Named DbContext for Boost-owned data. The DatabaseConnectionManager
        // smoke-tests the connection before any consumer resolves this options, so
        // LastValidBoostConnectionString is populated at resolve time.
        services.AddSingleton<BoostDbContext>(provider =>
        {
            DatabaseConnectionManager conns = provider.GetRequiredService<DatabaseConnectionManager>();
            string? boostConn = conns.LastValidBoostConnectionString;
            if (string.IsNullOrEmpty(boostConn))
                throw new InvalidOperationException("No valid Boost connection string available.");

            DbContextOptionsBuilder<BoostDbContext> optionsBuilder = new DbContextOptionsBuilder<BoostDbContext>();
            optionsBuilder.UseSqlServer(boostConn, sqlOptions =>
            {
                sqlOptions.CommandTimeout(30);
                // Retries up to 5 times, each wait capped at 30 seconds. The listed error numbers
                // count as transient on top of the provider's defaults.
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 5,
                    maxRetryDelay: TimeSpan.FromSeconds(30),
                    errorNumbersToAdd: new[] { 233, -2, 10060, 10928, 10929, 10053, 10054, 10061, 40197, 40501, 40613 });
            });

            BoostDbContext ctx = new BoostDbContext(optionsBuilder.Options, Configuration!);
            // A singleton context that tracked entities would keep every queried row for the life
            // of the process; no-tracking avoids that.
            ctx.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            // Opening and closing at once makes a bad connection fail here, at resolve time, and
            // not on a later first query.
            ctx.Database.OpenConnection(); // Warm-up
            ctx.Database.CloseConnection();
            return ctx;
        });
        services.AddSingleton<IBoostDbContext>(provider => provider.GetRequiredService<BoostDbContext>());
        services.AddSingleton<IBoostDbContextFactory, BoostDbContextFactory>();

        // Named DbContext for read-only ZENLAVO data, with the same singleton
        // lifetime as BoostDbContext.
        services.AddSingleton<ZenlavoDbContext>(provider =>
        {
            DatabaseConnectionManager conns = provider.GetRequiredService<DatabaseConnectionManager>();
            string? zenlavoConn = conns.LastValidZenlavoConnectionString;
            if (string.IsNullOrEmpty(zenlavoConn))
                throw new InvalidOperationException("No valid ZENLAVO connection string available.");

            DbContextOptionsBuilder<ZenlavoDbContext> optionsBuilder = new DbContextOptionsBuilder<ZenlavoDbContext>();
            optionsBuilder.UseSqlServer(zenlavoConn, sqlOptions =>
            {
                sqlOptions.CommandTimeout(30);
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 5,
                    maxRetryDelay: TimeSpan.FromSeconds(30),
                    errorNumbersToAdd: new[] { 233, -2, 10060, 10928, 10929, 10053, 10054, 10061, 40197, 40501, 40613 });
            });

            ZenlavoDbContext ctx = new ZenlavoDbContext(optionsBuilder.Options, Configuration!);
            ctx.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            ctx.Database.OpenConnection(); // Warm-up
            ctx.Database.CloseConnection();
            return ctx;
        });

        // Scoped but resolved from the root provider in InitializeApplicationAsync, so in practice
        // it lives as long as the provider.
        services.AddScoped<DatabaseMigrationManager>();
        services.AddSingleton<UserSettingsManager>();
        services.AddSingleton<NavigationService>();
        services.AddTransient<LoginWindow>();
        services.AddTransient<PasswordChangeDialog>();
        services.AddSingleton<ILoadingService, LoadingService>();
        services.AddTransient<MainWindowContainer>();
        // Singleton: access control / usage analytics are process-wide state.
        services.AddSingleton<IAccessControlService, AccessControlService>();
        services.AddSingleton<IFeatureUsageService, FeatureUsageService>();
        services.AddSingleton<IFeatureAccessRecorder, FeatureAccessRecorder>();
        services.AddSingleton<IInstallationBindingService, InstallationBindingService>();
        services.AddSingleton<IZenlavoVersionService, ZenlavoVersionService>();
        services.AddTransient<RescheduledJobsControl>();
        services.AddTransient<GpComparisonControl>();
        services.AddTransient<QuoteConversionControl>();
        services.AddTransient<SupplierSummaryControl>();
        services.AddTransient<HrDeductControl>();
        services.AddTransient<AdjustmentsReportControl>();
        services.AddTransient<CwFpPurchasesControl>();
        services.AddTransient<CwFpPurchasesPrivControl>();
        services.AddTransient<UpdateCostsByPercentControl>();

        // Inventory Maintenance: the runner supplies operator attribution from
        // the authentication service (full name, else e-mail).
        services.AddSingleton<IInventoryMaintenanceService, InventoryMaintenanceService>();
        services.AddSingleton(sp =>
        {
            IAuthenticationService auth = sp.GetRequiredService<IAuthenticationService>();
            return new InventoryMaintenanceRunner(
                sp.GetRequiredService<IInventoryMaintenanceService>(),
                sp.GetRequiredService<IStocktakeCloudApiClient>(),
                boostUser: () =>
                {
                    UserInfo? user = auth.CurrentUser;
                    // A blank or whitespace full name falls back to the e-mail; with no signed-in
                    // user the operator is an empty string.
                    return string.IsNullOrWhiteSpace(user?.FullName)
                        ? (user?.Email ?? string.Empty)
                        : user!.FullName!;
                });
        });
        services.AddTransient<InventoryMaintenanceControl>();

        // Each session-aware client gets its own handler chain, so each API client owns a separate
        // HttpClient.
        services.AddSingleton<IOrganizationApiClient>(sp => new OrganizationApiClient(
            CreateSessionAwareHttpClient(sp),
            sp.GetRequiredService<IAuthenticationService>()));

        services.AddSingleton<IFeedbackApiClient>(sp => new FeedbackApiClient(
            CreateSessionAwareHttpClient(sp),
            sp.GetRequiredService<IAuthenticationService>()));

        // Documentation: the docs API client, the on-disk manual cache, the
        // session check and the process-wide documentation window service.
        services.AddSingleton<IDocsApiClient>(sp =>
        {
            IAuthenticationService auth = sp.GetRequiredService<IAuthenticationService>();
            // The docs client reads the token through a delegate and reads the base URL from the
            // authentication service when the client is built.
            return new DocsApiClient(CreateSessionAwareHttpClient(sp), auth.ApiBaseUrl, () => auth.CurrentToken);
        });
        services.AddSingleton<DocsCache>(sp => new DocsCache(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Boost",
                "Docs"),
            sp.GetRequiredService<IDocsApiClient>(),
            new HttpClient()));
        services.AddSingleton<DocsSessionCheck>(sp => new DocsSessionCheck(
            sp.GetRequiredService<DocsCache>()));
        services.AddSingleton<IDocumentationWindowService, DocumentationWindowService>();

        // Stocktake is a top-level module. The API client shares the session-aware
        // HTTP pipeline with authentication and feedback.
        services.AddSingleton<IStocktakeCloudApiClient>(sp => new StocktakeCloudApiClient(
            CreateSessionAwareHttpClient(sp),
            sp.GetRequiredService<IAuthenticationService>()));
        services.AddSingleton<IStocktakeRepository, StocktakeRepository>();
        services.AddSingleton<IStartingServiceCodeReader, ZenlavoStartingServiceCodeReader>();
        services.AddSingleton<StartingServiceCodeSync>();
        services.AddSingleton<IStocktakePollingClient, StocktakePollingClient>();
        services.AddSingleton<IStocktakeService, StocktakeManager>();
        services.AddSingleton<StocktakeReportPackageService>();
        services.AddSingleton<ZenlavoAttachmentMonitor>();
        services.AddSingleton<StocktakeCompletionService>();
        services.AddSingleton<ResolutionProcessingService>();
        services.AddSingleton<IResolutionProcessor>(sp => sp.GetRequiredService<ResolutionProcessingService>());
        services.AddSingleton<IStocktakeDialogs, StocktakeDialogService>();
        services.AddTransient<StocktakeShellViewModel>();
        services.AddTransient<StocktakeShellView>();
        services.AddTransient<StocktakeControl>();

        // Enterprise Manager directory snapshot plus the refresh dialog
        services.AddSingleton<IEmUserDirectoryRepository, EmUserDirectoryRepository>();
        services.AddTransient<EnterpriseManagerControl>();
        services.AddTransient<EmUserDirectoryDialog>();

        // Margin Review cost-floor rules
        services.AddSingleton<IMarginRulesRepository, MarginRulesRepository>();
        services.AddTransient<MarginReviewControl>();
        services.AddTransient<MarginRulesDialog>();

        // Month-End Inventory Balance report
        services.AddTransient<MonthEndInventoryBalanceControl>();
    }

    private async Task InitializeAuthenticationAsync()
    {
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _splashScreen.UpdateLoadingMessage("Checking authentication...");
            });

            IAuthenticationService authService = ServiceProvider.GetRequiredService<IAuthenticationService>();

            // Discard any session cached from a previous run so the user signs in
            // afresh before the main window loads.
            await authService.InvalidateCachedSessionAsync();

            await ShowLoginAsync(authService);
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    private async Task ShowLoginAsync(IAuthenticationService authService)
    {
        // Hide startup splash before showing login
        await Dispatcher.InvokeAsync(() =>
        {
            _splashScreen?.Hide();
        });

        bool loginSuccessful = await Dispatcher.InvokeAsync(() =>
        {
            // Resolve LoginWindow's constructor dependencies explicitly.
            UserSettingsManager userSettings = ServiceProvider.GetRequiredService<UserSettingsManager>();
            IInstallationBindingService bindingSvc = ServiceProvider.GetRequiredService<IInstallationBindingService>();
            // The loop repeats only after a successful forced password change, so the user signs
            // in again with the new password before the main window opens.
            while (true)
            {
                LoginWindow loginWindow = new LoginWindow(authService, userSettings, bindingSvc);
                WindowPositionManager.CenterOnLaunchMonitor(loginWindow);
                bool? result = loginWindow.ShowDialog();

                // Any result other than true, including a window closed without a DialogResult,
                // counts as a cancel and ends the application.
                if (result != true)
                {
                    // User cancelled or closed without logging in
                    Current.Shutdown();
                    return false;
                }

                if (!loginWindow.RequiresPasswordChange)
                {
                    return true;
                }

                PasswordChangeDialog passwordDialog = new PasswordChangeDialog(
                    authService,
                    loginWindow.TemporaryToken);
                WindowPositionManager.CenterOnLaunchMonitor(passwordDialog);
                bool? passwordResult = passwordDialog.ShowDialog();

                if (passwordResult != true)
                {
                    // User bailed out of the forced change; end the application.
                    Current.Shutdown();
                    return false;
                }
                // Password changed; sign in again with the new password.
            }
        });

        // On false, Shutdown has already been requested inside the dialog loop.
        if (!loginSuccessful)
            return;

        // Sync starting service codes from ZENLAVO before the Main window becomes visible.
        await ServiceProvider.GetRequiredService<StartingServiceCodeSync>().RunAsync();

        // Launch the refreshed Main window directly from login.
        await LaunchMainWindowAsync();
    }

    private async Task LaunchMainWindowAsync()
    {
        await Dispatcher.InvokeAsync(() =>
        {
            _mainWindowContainer = ServiceProvider.GetRequiredService<MainWindowContainer>();
            _mainWindowContainer.PositionWindow(); // monitor capture + placement + show-position save

            // Set as main window
            Current.MainWindow = _mainWindowContainer;

            // Shut down when the main window itself is closed by the user - unless
            // the close was part of a return-to-login (_returningToLogin), in which
            // case a fresh login window keeps the process alive.
            _mainWindowContainer.Closed += (_, _) =>
            {
                // Without this, closing the main window would not end the process when the app
                // does not shut down on main-window close.
                if (!_returningToLogin)
                    Current.Shutdown();
            };

            // Close splash screen
            _splashScreen?.Close();
            // Cleared so the static hide and restore helpers become no-ops once the main window is
            // up.
            _splashScreen = null;

            // Show main window
            _mainWindowContainer.Show();
        });

        // Both are fire and forget and start only after the main window is shown, so they never
        // delay the first screen.
        ScheduleRootLauncherRefresh();
        ScheduleDocsPrefetch();
    }

    /// <summary>
    /// Starts the documentation session check and schedules the background help
    /// prefetch while the user is authenticated. Fire and forget.
    /// </summary>
    private void ScheduleDocsPrefetch()
    {
        try
        {
            DocsSessionCheck sessionCheck = ServiceProvider.GetRequiredService<DocsSessionCheck>();
            sessionCheck.BeginSession();

            IAuthenticationService auth = ServiceProvider.GetRequiredService<IAuthenticationService>();
            // The prefetch checks IsAuthenticated each time through this delegate, so it sees a
            // later logout.
            DocsPrefetcher prefetcher = new DocsPrefetcher(sessionCheck, () => auth.IsAuthenticated);
            _ = Task.Run(prefetcher.RunAsync);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged; a failure here never stops the main window.
            AppLog.Warn($"Documentation prefetch could not be scheduled: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Refreshes the root BoostLauncher.exe copy when the running binary is a
    /// versioned release. Background, best-effort; failures only log.
    /// </summary>
    private void ScheduleRootLauncherRefresh()
    {
        // Runs on the thread pool so file copying never blocks the UI; an exception is logged and
        // does not reach the unobserved-task handler.
        _ = Task.Run(() =>
        {
            try
            {
                // A development run or an unversioned install has no store root, so nothing is
                // refreshed.
                string? versionStoreRoot = SharedDirectoryProvider.ResolveVersionStoreRoot(AppContext.BaseDirectory);
                if (versionStoreRoot == null)
                    return;

                LayoutTransition.TryRefreshRootLauncher(
                    versionStoreRoot,
                    Path.Combine(AppContext.BaseDirectory, "BoostLauncher.exe"),
                    StartupLog);
            }
            catch (Exception ex)
            {
                StartupLog.Error($"Root launcher refresh check failed: {ex}");
            }
        });
    }

    private async Task FlushFeatureAccessAsync()
    {
        IFeatureAccessRecorder? recorder = ServiceProvider?.GetService<IFeatureAccessRecorder>();
        if (recorder == null)
            return;

        await recorder.FlushAsync();
        recorder.Clear();
    }

    /// <summary>
    /// Returns the application to the login screen after a non-user logout.
    /// Tells the operator why, clears the main window's hosted sessions and closes it,
    /// flushes feature-access rows, logs out and shows a fresh login window.
    /// The single-instance mutex is kept.
    /// </summary>
    /// <param name="reason">Operator-facing reason, e.g. "You have been logged out due to inactivity."</param>
    public async Task ReturnToLoginAsync(string reason)
    {
        // The lambda is async, so this await covers only its first synchronous part; the remaining
        // steps run later on the UI thread after each await.
        await Dispatcher.InvokeAsync(async () =>
        {
            MainWindowContainer? mainWindow = Application.Current.Windows
                .OfType<MainWindowContainer>()
                .FirstOrDefault();

            // Shown before the main window closes so it has a live owner; mainWindow can be null
            // when no main window is open, and the box is then shown without an owner.
            BoostMessageBox.Show(
                $"{reason}\n\nPlease log in again to continue.",
                "Session Ended",
                BoostMessageBoxType.Warning,
                BoostMessageBoxButtons.OK,
                owner: mainWindow);

            if (mainWindow != null)
            {
                // Close the hosted portal sessions before the main window closes.
                try
                {
                    await mainWindow.ClearHostedSessionsAsync();
                }
                catch (Exception hostEx)
                {
                    AppLog.Error("Failed to clear hosted portal sessions before returning to login", hostEx);
                }

                // Set before Close so the Closed handler added in LaunchMainWindowAsync sees it
                // and does not shut the application down.
                _returningToLogin = true;
                mainWindow.IsReturningToLogin = true;

                try
                {
                    mainWindow.Close();
                }
                finally
                {
                    // Reset in finally because the Closed handler has already run synchronously
                    // inside Close; a later close by the user must shut down normally.
                    _returningToLogin = false;
                }
            }

            // Persist feature-access rows that accrued since the last flush before
            // LogoutAsync clears the session.
            await FlushFeatureAccessAsync();

            IAuthenticationService authService = ServiceProvider.GetRequiredService<IAuthenticationService>();

            try
            {
                await authService.LogoutAsync();
            }
            catch
            {
                // Already logged out; clearing session state is best-effort here.
            }

            // A fresh login loop replaces the closed main window and starts a new main window on
            // success; the single-instance mutex is not touched.
            await ShowLoginAsync(authService);
        });
    }

    private void App_OnDispatcherUnhandledException(object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            AppLog.Error("Unhandled exception on the UI thread; shutting down", e.Exception);
            // The splash may be topmost, so it is hidden before the error box so it does not cover
            // the box.
            HideStartupSplash();
            BoostMessageBox.Show("An unexpected error occurred. The application will now close.", "Error",
                BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, null, e.Exception);
            // The exception is marked handled so WPF does not crash the process; shutdown goes
            // through the managed path.
            e.Handled = true;
            ApplicationShutdownManager.InitiateShutdown(e.Exception);
        }
        catch (Exception)
        {
            // Last-chance handler; don't risk throwing inside it.
            Environment.Exit(1);
        }
    }

    private static void HandleException(Exception ex)
    {
        AppLog.Error("Fatal error during startup; shutting down", ex);
        // Marshalled because callers may run on a thread-pool thread after an await.
        Current.Dispatcher.Invoke(() =>
        {
            HideStartupSplash();
            BoostMessageBox.Show("An error occurred and Boost cannot continue.", "Error",
                BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, null, ex);
            Current.Shutdown();
        });
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);

        // A cancelled session end means the process keeps running, so cleanup must not log the
        // user out yet.
        if (e.Cancel)
            return;

        RunShutdownCleanup();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        StartupLog.Info($"Boost exiting with code {e.ApplicationExitCode}");

        try
        {
            RunShutdownCleanup();
        }
        finally
        {
            // OnExit still owns the mutex here, and it must be released on the thread that created
            // it; RelaunchFrom and the duplicate-instance path null the field once they have
            // released it, so it is not released twice.
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
            }

            // Released last, after cleanup, so the install root stays marked in use while sessions
            // are still being closed.
            _inUseLock?.Dispose();

            base.OnExit(e);
        }
    }

    /// <summary>
    /// Set once the shutdown cleanup has been started; the session-ending and exit
    /// paths can each reach cleanup, and the cleanup must only run once.
    /// </summary>
    private bool _shutdownCleanupStarted;

    /// <summary>
    /// Bound on how long shutdown waits for cleanup. A hung server must not make the
    /// application impossible to close; a session left unreleased ends on the server's
    /// inactivity timeout instead.
    /// </summary>
    private static readonly TimeSpan ShutdownCleanupTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Exits every feature session, flushes feature-access rows, and logs
    /// out so the session does not linger on the server after the application closes.
    /// Runs once, from whichever of the session-ending and exit paths comes first;
    /// waits for it, up to <see cref="ShutdownCleanupTimeout"/>.
    /// </summary>
    private void RunShutdownCleanup()
    {
        // Both OnSessionEnding and OnExit reach here, so this flag keeps a second caller from
        // starting another logout against a session already being ended.
        if (_shutdownCleanupStarted)
            return;
        _shutdownCleanupStarted = true;

        // Cleanup starts here, so the work up to its first real await runs now; only the rest is
        // bounded by the timeout.
        Task cleanup = ShutdownCleanupAsync();
        if (!cleanup.IsCompleted)
        {
            // Pump the dispatcher while waiting so work that marshals to the UI
            // thread drains normally instead of stalling the bounded window.
            DispatcherFrame frame = new DispatcherFrame();
            // The continuation runs on the thread pool, so it can end the nested frame even while
            // the UI thread is blocked in PushFrame; whichever of cleanup or the delay finishes
            // first releases it.
            Task.WhenAny(cleanup, Task.Delay(ShutdownCleanupTimeout))
                .ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }

        // Checked again after the frame ends: when the delay won, cleanup is still running and is
        // left to finish or die with the process.
        if (!cleanup.IsCompleted)
        {
            AppLog.Warn($"Shutdown cleanup did not finish within {ShutdownCleanupTimeout.TotalSeconds:0} seconds; " +
                "an unreleased session ends on the server's inactivity timeout");
        }
    }

    private async Task ShutdownCleanupAsync()
    {
        try
        {
            // Null when startup stopped before services were built, for example on a second
            // instance or a configuration error.
            if (ServiceProvider == null)
                return;

            // Drain every open feature session before logout.
            IFeatureUsageService? featureUsageService = ServiceProvider.GetService<IFeatureUsageService>();
            if (featureUsageService != null)
            {
                await featureUsageService.ExitAllFeaturesAsync();
                featureUsageService.Clear();
            }

            // Runs after the feature sessions exit and before logout, so the rows are written
            // while the session token is still valid.
            await FlushFeatureAccessAsync();

            // Logout last so the session stays valid while feature-exit calls drain.
            IAuthenticationService? authService = ServiceProvider.GetService<IAuthenticationService>();
            // Only a signed-in session is logged out; startup failures before login reach here
            // with nothing to end on the server.
            if (authService?.IsAuthenticated == true)
            {
                await authService.LogoutAsync();
            }

            // Release authentication service resources
            (authService as IDisposable)?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Error("Error during shutdown cleanup", ex);
        }
    }
}
