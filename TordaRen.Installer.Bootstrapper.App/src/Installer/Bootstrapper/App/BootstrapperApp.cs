using TordaRen.Build.Variables;
using TordaRen.Installer.Bootstrapper.App.Extensions;
using TordaRen.Installer.Bootstrapper.App.Impl;
using TordaRen.Installer.Bootstrapper.App.Models;
using TordaRen.Installer.Bootstrapper.App.Services;
using TordaRen.Installer.Bootstrapper.App.ViewModels;
using TordaRen.Installer.Bootstrapper.App.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WixToolset.BootstrapperApplicationApi;

namespace TordaRen.Installer.Bootstrapper.App;

/// <summary>
/// Class for bootstrapper application.
/// </summary>
public class BootstrapperApp : BootstrapperApplication
{
    /// <summary>
    /// Name of the bundle variable. (WIX-used variable)
    /// </summary>
    private const string WixBundleName = "WixBundleName";

    /// <summary>
    /// Event to track whether the detect has completed
    /// </summary>
    private readonly ManualResetEventSlim _detectCompleteEvent = new();

    /// <summary>
    /// Mapping of upgrade code to name for (maybe) downgrade or same version related package installed
    /// </summary>
    private readonly Dictionary<string, string> _relatedPackageNames = [];

    /// <summary>
    /// Command line settings specified in initialization, stored for later 
    /// </summary>
    private IBootstrapperCommand _command;

    /// <summary>
    /// This version number
    /// </summary>
    private string _thisVersion;

    /// <summary>
    /// Whether a downgrade or same version has been detected
    /// </summary>
    private bool _downgradeOrSameDetected;

    /// <summary>
    /// Whether the app was previously installed
    /// </summary>
    private bool _installedVersionDetected;

    /// <summary>
    /// Command line settings specified in initialization
    /// </summary>
    public LaunchAction Action => _command.Action;

    /// <summary>
    /// Gets the engine
    /// </summary>
    public IEngine Engine => engine;

    /// <summary>
    /// Method for getting the name of the related package. (name will be of the form WixBundleName)
    /// </summary>
    /// <param name="packageId">Package ID of the related package.</param>
    /// <param name="name">Name of the related package.</param> 
    /// <returns>True if found, false if not</returns>
    public bool TryGetRelatedPackageName(string packageId, out string name)
    {
        return _relatedPackageNames.TryGetValue(packageId, out name);
    }

    /// <summary>
    /// Entry point overriden from BootstrapperApplication
    /// </summary>
    protected override void Run()
    {
        // Read before detection starts, since the detect handlers compare against it.
        _thisVersion = engine.GetVariableVersion("WixBundleVersion");

        DetectBegin += OnDetectBegin;
        DetectRelatedBundle += OnDetectRelatedBundle;
        DetectRelatedMsiPackage += OnDetectRelatedMsiPackage;
        DetectRelatedBundlePackage += OnDetectRelatedBundlePackage;

        // Detection callbacks run on the engine thread; this event unblocks Run once all of them
        // have fired.
        DetectComplete += (_, _) => _detectCompleteEvent.Set();

        engine.Detect();

        // Blocks until detection finishes so the downgrade and installed flags are final before
        // deciding.
        _detectCompleteEvent.Wait();
        if (_command.Display != Display.Full)
        {
            var action = Action;
            // Uninstalls are never blocked by version checks.
            if (action is not (LaunchAction.UnsafeUninstall or LaunchAction.Uninstall))
            {
                switch (action)
                {
                    // 1638 is the Windows code for another version already installed. An existing
                    // install blocks silent installs unless the app updater started this one.
                    case LaunchAction.Install when _downgradeOrSameDetected || (_installedVersionDetected && !IsLaunchedByApp()):
                        engine.Quit(1638); 
                        return;
                    case LaunchAction.Install:
                        break;
                    // Silent mode supports only install and uninstall; other actions quit with
                    // failure.
                    default:
                        engine.Quit(1);
                        return;
                }
            }

            using var runner = new SilentRunner(this);
            runner.Run();
            return;
        }

        var app = new App();
        app.InitializeComponent();

        // Language must be applied before any window is created so localized resources resolve
        // correctly.
        var culture = InstallerLanguage.ResolveAndApply();
        engine.TryLog($"Installer language: {culture}", LogLevel.Standard);

        var step = Action switch
        {
            LaunchAction.UnsafeUninstall or LaunchAction.Uninstall => InstallerSteps.CreateConfirmUninstallStep(),
            LaunchAction.Install => _installedVersionDetected
                ? InstallerSteps.CreateDowngradeOrSameVersionDetectedStep()
                : InstallerSteps.CreateWelcomeStep(),
            _ => null
        };

        if (step == null)
        {
            engine.Quit(1);
            return;
        }

        var vm = new ShellViewModel(step, this, new WpfExitManager());
        var view = new ShellView(vm);
        var result = app.Run(view);
        // The WPF exit code from app.Run becomes the bundle's exit code.
        engine.Quit(result);
    }

    /// <summary>
    /// Other overriden methods
    /// </summary>
    protected override void OnCreate(CreateEventArgs args)
    {
        // Captured here because Run needs the command line and display mode, and OnCreate comes
        // before Run.
        _command = args.Command;

        base.OnCreate(args);
    }

    /// <summary>
    /// Determines whether the app was launched by app updater.
    /// </summary>
    private bool IsLaunchedByApp()
    {
        bool isLaunchedByApp;
        try
        {
            // The updater marks its launch with this argument, which the engine sees as unknown.
            isLaunchedByApp = _command.ParseCommandLine().UnknownCommandLineArgs
                .Any(arg => arg.Equals(BuildConfig.AppUpdateInstallerArgument, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            // Failures resolve toward permitting the update rather than blocking it.
            isLaunchedByApp = true;
            engine.TryLog($"Failed to check app update argument, allowing update: {ex.Message}", LogLevel.Standard);
        }

        var isFromUpdateFolder = false;
        var bundleSource = "";
        try
        {
            bundleSource = engine.GetVariableString("WixBundleOriginalSource");
            // Matches a whole path segment, so a folder whose name only contains the staging name
            // does not count.
            isFromUpdateFolder = bundleSource.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Contains(BuildConfig.UpdateStagingFolderName, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            isFromUpdateFolder = true;
            engine.TryLog($"Failed to check bundle original source, allowing update: {ex.Message}", LogLevel.Standard);
        }

        // Either signal is enough to treat the launch as coming from the app.
        var result = isLaunchedByApp || isFromUpdateFolder;
        engine.TryLog($"Launched by app: {result} (argument: {isLaunchedByApp}, update folder: {isFromUpdateFolder}, source: {bundleSource})", LogLevel.Standard);
        return result;
    }

    /// <summary>
    /// Method called from engine detection, will set flags if downgrade or same version has been detected
    /// </summary>
    private void OnDetectBegin(object sender, DetectBeginEventArgs e)
    {
        // Only a full registration of this bundle means it is already installed; other
        // registration types are ignored.
        if (e.RegistrationType != RegistrationType.Full)
        {
            return;
        }

        // A registered copy of this same bundle counts as a same-version install.
        _downgradeOrSameDetected = true;
        _installedVersionDetected = true;
    }

    /// <summary>
    /// Method called from engine detection, will set flags if downgrade or same version has been detected
    /// </summary>
    private void OnDetectRelatedBundlePackage(object sender, DetectRelatedBundlePackageEventArgs e)
    {
        _installedVersionDetected = true;
        // CompareVersions at or below zero means this bundle is not newer, e.g. 2.1 against
        // installed 2.1 or 2.3.
        if (engine.CompareVersions(_thisVersion, e.Version) <= 0) // downgrade or same
        {
            _downgradeOrSameDetected = true;
        }

        RememberPackageName(e.PackageId);
    }

    /// <summary>
    /// Method called from engine detection, will set flags if downgrade or same version has been detected
    /// </summary>
    private void OnDetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
    {
        _installedVersionDetected = true;
        if (engine.CompareVersions(_thisVersion, e.Version) <= 0) // downgrade or same
        {
            _downgradeOrSameDetected = true;
        }

        RememberPackageName(e.PackageId);
    }

    /// <summary>
    /// Method called from engine detection, will set flags if downgrade or same version has been detected
    /// </summary>
    private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
    {
        _installedVersionDetected = true;
        if (engine.CompareVersions(_thisVersion, e.Version) <= 0) // downgrade or same
        {
            _downgradeOrSameDetected = true;
        }

        // Related bundles are keyed by product code, whereas packages use package id.
        RememberPackageName(e.ProductCode);
    }

    /// <summary>
    /// Method for remembering package name based on the package id
    /// </summary>
    /// <param name="id">Id of the related package.</param>
    private void RememberPackageName(string id)
    {
        // Stores this bundle's own name, not the related package's, under every id.
        _relatedPackageNames[id] = engine.GetVariableString(WixBundleName);
    }
}
