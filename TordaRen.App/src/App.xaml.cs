/*
 * Starts the WPF application in two phases. OnStartup runs synchronously: it seeds localization
 * defaults, captures the UI dispatcher and reads the JSON configuration. It then builds an Autofac
 * container from two modules and a Microsoft service collection, and sets up Sentry only when a
 * DSN is configured. OnStartupAsync does the rest: settings, splash screen, event and
 * message-handler wiring, RPC hosting, after-init work, a backend availability check, the shell
 * window and after-startup work. A failure in its first block either shows a disk-space message
 * and shuts down, or is reported as critical and exits the process. Every Resolve goes through the
 * one container field, which OnShutdown disposes near the end of its sequence.
 */
using TordaRen.App.Configuration;
using TordaRen.App.Services.Modals;
using TordaRen.App.ViewModels;
using TordaRen.App.ViewModels.Resiliency;
using TordaRen.App.Views;
using TordaRen.Common.AppPaths;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Core.Diagnostics;
using TordaRen.Core.Interfaces.Application;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.Network;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Internal;
using TordaRen.Lifecycle.Executors;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contract.Extensions;
using Autofac;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace TordaRen.App;

public partial class App : Application
{
    private Autofac.IContainer? _container;
    private Microsoft.Extensions.Logging.ILogger<App>? _logger;
    private TordaRen.Core.Interfaces.Diagnostics.ICrashReporter? _crashReporter;
    private IDisposable? _sentrySubscription;

    /// <summary>
    /// OnStartupAsync is started but not awaited, so OnStartup returns and the dispatcher loop can
    /// run while the async startup continues.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        SeedLocalizationProviderDefaults();

        // Captures the dispatcher's synchronization context before any service exists, so later
        // code can post work back to the UI thread.
        UiThreadDispatcher.Initialize(new DispatcherSynchronizationContext(Dispatcher));

        Autofac.ContainerBuilder builder = new Autofac.ContainerBuilder();

        Infrastructure.Services.Configuration.AppConfiguration appConfiguration = ReadAppConfiguration();

        Microsoft.Extensions.DependencyInjection.IServiceCollection services = Infrastructure.Ioc.Extensions.LogsConfigurator.CreateConfiguration(appConfiguration);
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton(services, (IAppConfiguration)appConfiguration);

        builder
            .RegisterModule<ApplicationModule>()
            .RegisterModule<Lifecycle.LifecycleModule>();
        // Merges the Microsoft service collection into the Autofac builder; this has to happen
        // before Build, because the container is immutable afterwards.
        Infrastructure.Ioc.ContainerBuild.RegisterServices(builder, services);

        _container = builder.Build();

        _logger = Resolve<Microsoft.Extensions.Logging.ILogger<App>>();
        _crashReporter = Resolve<ICrashReporter>();

        SentryInitializationOptions sentry = Resolve<IAppConfiguration>().Sentry;
        // A null, empty or whitespace-only DSN leaves _sentrySubscription null, and the
        // null-conditional Dispose at shutdown allows for that.
        if (string.IsNullOrWhiteSpace(sentry.Dsn))
        {
            _logger.LogWarning("Sentry DSN is empty — initialization skipped.");
        }
        else
        {
            _sentrySubscription = Resolve<TordaRen.Core.Diagnostics.SentryIntegration>().Initialize(sentry);
        }

        OnStartupAsync()
            .SafeIgnore(_logger);
    }

    private async Task OnStartupAsync()
    {
        // Registered first, so the restart registration exists even if the later startup steps
        // fail.
        TordaRen.Core.Internal.Win32ApplicationRestart.RegisterApplicationForRestart();

        // Declared outside the try so the catch can close it, and null when the failure happens
        // before it is shown.
        SplashScreen? splashScreen = null;
        try
        {
            // Settings load before the splash appears, so a failure here reaches the catch with
            // splashScreen still null.
            await Resolve<ISettingsStorage>().LoadSettings();

            ShowSplashScreen(out splashScreen);

            _logger!.LogInformation("Application is starting...");

            // Exceptions from InitializeApplication are fatal, while RunInitializationAsync logs
            // and swallows its own.
            InitializeApplication();
            await RunInitializationAsync();

            splashScreen.Close(TimeSpan.FromMicroseconds(200));
        }
        catch (Exception e)
        {
            splashScreen?.Close(TimeSpan.Zero);

            // Matches a direct NotEnoughDiskSpaceException, or an AggregateException whose only
            // inner exception is one. An aggregate holding that exception plus any other takes the
            // fatal path instead.
            if (e is Contract.Exceptions.NotEnoughDiskSpaceException
                || (e is AggregateException { InnerExceptions: [Contract.Exceptions.NotEnoughDiskSpaceException] }))
            {
                MessageBox.Show(
                    "Failed to download the update. Check your internet connection and free disk space, then retry.",
                    "Update download failed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            // Reported before the dialog. Environment.Exit then ends the process with the
            // exception's HResult as exit code, so the shell is never shown.
            _crashReporter!.Report(e, CrashSeverity.Critical, "Fatal error occurred when initializing the app");
            MessageBox.Show("Application failed to initialize. A fatal error occurred during startup: " + e.Message,
                "Fatal error", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(e.HResult);

            return;
        }

        // With no backend server reachable, the start-up popup retries or exits before the shell.
        if (!await Resolve<IBackendServersAvailabilityService>().AreBackendServersAvailableAsync())
        {
            // Runs only when the servers are unreachable. HasVpnConnection is true for every
            // status other than Disconnected, and because the modal is awaited, the shell waits
            // for it.
            await Resolve<IModalService>().ShowModalWindow<NoBackendAvailabilityOnAppStartupViewModel>(vm =>
                vm.HasVpnConnection = Resolve<IVpnConnectionStateService>().VpnStatus != VpnConnectionStatus.Disconnected);
        }

        ShowShellView();

        // Runs only after the shell window is visible.
        AfterStartupExecutor afterStartupExecutor = Resolve<AfterStartupExecutor>();
        await afterStartupExecutor.Execute();

        _logger!.LogInformation("App start. {AppDisplayName} {OSVersion} {OSArchitecture}",
            "TordaRen VPN", Environment.OSVersion.VersionString, System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
    }

    private async Task OnShutdown()
    {
        // The body runs on the UI thread because the shutdown request may be raised elsewhere. The
        // exit message is logged before CloseAndFlushAsync so that it is flushed. The container is
        // disposed after the before-shutdown executor, which is resolved from it.
        await Current.Dispatcher.InvokeAsync(async () =>
        {
            BeforeShutdownExecutor beforeShutdownExecutor = Resolve<BeforeShutdownExecutor>();
            await beforeShutdownExecutor.Execute();

            _logger!.LogInformation("The app is exiting. Requesting services to stop.");

            await Serilog.Log.CloseAndFlushAsync();

            await _container!.DisposeAsync();

            _sentrySubscription?.Dispose();

            Shutdown();
        });
    }

    private void ShowSplashScreen(out SplashScreen splashScreen)
    {
        splashScreen = new SplashScreen(typeof(App).Assembly, "Resources/Images/Splash/SplashScreen.png");
        splashScreen.Show(false);
    }

    private void InitializeApplication()
    {
        // Crash handlers and the shutdown hook are attached before RPC hosting starts.
        RegisterEvents();
        RegisterHandlers();

        StartServiceRpcHosting();
    }

    private async Task RunInitializationAsync()
    {
        try
        {
            AfterInitExecutor afterInitExecutor = Resolve<AfterInitExecutor>();
            await afterInitExecutor.Execute();
        }
        catch (Exception e)
        {
            _logger!.LogError(e, "AfterInit initialization failed; continuing with degraded state");
        }
    }
    
    private void RegisterEvents()
    {
        // Each unobserved task exception is reported and then marked observed, so it is not
        // escalated further.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AggregateException exception = e.Exception;
            _crashReporter!.Report(exception, CrashSeverity.Error, "Unobserved task exception");
            e.SetObserved();
        };

        // Only reports the exception; it does not stop the runtime from terminating the process.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Exception exception = (Exception)args.ExceptionObject;
            _crashReporter!.Report(exception, CrashSeverity.Critical, "Unhandled exception");
        };

        Resolve<IApplicationLifeManager>().ApplicationShutdownRequested += async (_, _) => await OnShutdown();
    }

    private void RegisterHandlers()
    {
        // Registers every IRecipient<T> known to the container with the messenger, using
        // reflection because each message type is only known at runtime.
        CommunityToolkit.Mvvm.Messaging.IMessenger messenger = Resolve<CommunityToolkit.Mvvm.Messaging.IMessenger>();
        
        // Collects the distinct message types from all registrations that expose IRecipient<T>.
        // For example, IRecipient<A> exposed twice plus IRecipient<B> yields [A, B].
        Type[] messageHandlerTypes = _container!.ComponentRegistry.Registrations
            .SelectMany(r => r.Services)
            .OfType<Autofac.Core.IServiceWithType>()
            .Where(s => s.ServiceType.IsGenericType &&
                        s.ServiceType.GetGenericTypeDefinition() ==
                        typeof(CommunityToolkit.Mvvm.Messaging.IRecipient<>))
            .Select(s => s.ServiceType.GetGenericArguments()[0])
            .Distinct()
            .ToArray();

        // Chooses the Register overload that has one type parameter and two parameters, i.e.
        // messenger and recipient.
        System.Reflection.MethodInfo registerMethod = typeof(CommunityToolkit.Mvvm.Messaging.IMessengerExtensions)
            .GetMethods()
            .First(m => m.Name == "Register" && m.GetGenericArguments().Length == 1 &&
                        m.GetParameters().Length == 2);

        System.Reflection.MethodInfo isRegisteredMethod = typeof(CommunityToolkit.Mvvm.Messaging.IMessengerExtensions)
            .GetMethod("IsRegistered")!;

        foreach (Type messageType in messageHandlerTypes)
        {
            System.Reflection.MethodInfo genericRegister = registerMethod.MakeGenericMethod(messageType);
            System.Reflection.MethodInfo genericIsRegistered = isRegisteredMethod.MakeGenericMethod(messageType);

            Type recipientType = typeof(CommunityToolkit.Mvvm.Messaging.IRecipient<>).MakeGenericType(messageType);
            // Resolving IEnumerable<IRecipient<T>> returns every registered recipient for T. The
            // IsRegistered check skips any instance already registered for that message type, so
            // none is registered twice.
            foreach (object recipient in (System.Collections.IEnumerable)_container.Resolve(typeof(IEnumerable<>).MakeGenericType(recipientType)))
            {
                if (!(bool)genericIsRegistered.Invoke(null, [messenger, recipient])!)
                {
                    genericRegister.Invoke(null, [messenger, recipient]);
                }
            }
        }
    }

    private void StartServiceRpcHosting()
    {
        string serviceExecutablePath = Resolve<IAppPathsProvider>().ServiceExecutablePath;
        Rpc.Contract.Encryption.ICertificateHashStorage certificateHashStorage = Resolve<Rpc.Contract.Encryption.ICertificateHashStorage>();
        // The path is lower-cased before hashing, so different casings of the same path add the
        // same value. It is added before the hosting fleet starts.
        certificateHashStorage.Add(serviceExecutablePath.ToLowerInvariant().GetCertHash());

        Rpc.Hosting.RpcHostingFleet hostingFleet = Resolve<Rpc.Hosting.RpcHostingFleet>();
        hostingFleet.Start(CancellationToken.None);
    }

    private void ShowShellView()
    {
        // DataContext is set before Initialize, so ShellView's DataContextChanged handler has
        // already set ShowShellRequested when initialization runs.
        ShellViewModel applicationViewModel = _container!.Resolve<ShellViewModel>();
        Views.ShellView shellWindow = new Views.ShellView { DataContext = applicationViewModel };

        applicationViewModel.Initialize();

        shellWindow.Show();
    }

    private T Resolve<T>() where T : notnull => _container!.Resolve<T>();

    /// <summary>
    /// Sets the default resource assembly and dictionary used by the localization provider.
    /// </summary>
    private static void SeedLocalizationProviderDefaults()
    {
        string assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name!;

        // Overrides the defaults on FrameworkElement for every element in the process. WPF throws
        // if metadata is overridden twice for the same type, so this may run only once.
        WPFLocalizeExtension.Providers.ResxLocalizationProvider.DefaultAssemblyProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new PropertyMetadata(assemblyName));

        WPFLocalizeExtension.Providers.ResxLocalizationProvider.DefaultDictionaryProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new PropertyMetadata("Resources"));

        // Fallback used by the provider when a lookup does not resolve through the attached
        // defaults.
        WPFLocalizeExtension.Providers.ResxLocalizationProvider.Instance.FallbackAssembly = assemblyName;
        WPFLocalizeExtension.Providers.ResxLocalizationProvider.Instance.FallbackDictionary = "Resources";
    }

    private static Infrastructure.Services.Configuration.AppConfiguration ReadAppConfiguration()
    {
        // The file sits beside the executing assembly. If it is missing, File.OpenRead throws
        // inside OnStartup, before the crash reporter exists.
        string appConfigPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location!)!, "app.appsettings.json");

        System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions();
        // Enum values in the JSON may be written as their names.
        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

        using FileStream stream = File.OpenRead(appConfigPath);
        // A JSON literal null would deserialize to null despite the null-forgiving operator.
        return System.Text.Json.JsonSerializer.Deserialize<Infrastructure.Services.Configuration.AppConfiguration>(stream, options)!;
    }
}
