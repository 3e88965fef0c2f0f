/*
 * Starts the processes that install an update, either the update stub or an elevated update
 * runner. TryLaunchElevatedInstaller unlocks the installer file, asks the shell to start the
 * runner with elevation, and passes the installer path and checksum as arguments. If the elevation
 * prompt is declined, it locks the file again and returns false.
 */
using System.ComponentModel;
using System.Diagnostics;
using TordaRen.Common.AppPaths;
using TordaRen.Core.Interfaces.Update;
using TordaRen.Common.FileSystem;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Update;

public sealed class UpdateProcessLauncher
{
    private readonly IUpdateManagementService _updateManagementService;
    private readonly IAppPathsProvider _appPathsProvider;
    private readonly IFileLockService _fileLockService;
    private readonly ILogger<UpdateProcessLauncher> _logger;

    /// <summary>
    /// Native error code matched by the catch below to detect a declined elevation prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    public UpdateProcessLauncher(
        IUpdateManagementService updateManagementService,
        IAppPathsProvider appPathsProvider,
        IFileLockService fileLockService,
        ILogger<UpdateProcessLauncher> logger)
    {
        _updateManagementService = updateManagementService;
        _appPathsProvider = appPathsProvider;
        _fileLockService = fileLockService;
        _logger = logger;
    }

    public void LaunchUpdateStub()
    {
        _logger.LogInformation("Launching update stub");
        // The launcher executable path is passed to the stub as its only argument.
        Process.Start(_appPathsProvider.UpdateStubExecutablePath, [_appPathsProvider.LauncherExecutablePath]);
    }

    public bool TryLaunchElevatedInstaller()
    {
        var installerPath = _updateManagementService.LatestUpdateInstallerPath;
        var checksum = _updateManagementService.LatestUpdateInstallerChecksum;

        _logger.LogInformation("Update ready to install, launching elevated runner for {InstallerPath}", installerPath);

        // The file must be unlocked before the runner starts, because the runner opens it.
        _fileLockService.UnlockFile(installerPath);

        // The "runas" verb only requests elevation when UseShellExecute is true.
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = _appPathsProvider.UpdateRunnerExecutablePath,
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList quotes each value separately, so a path with spaces stays a single
        // argument.
        startInfo.ArgumentList.Add(installerPath);
        startInfo.ArgumentList.Add(checksum);
        
        try
        {
            Process.Start(startInfo);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            _logger.LogInformation("User cancelled the elevation prompt for the update runner");
            // Only the cancel path locks the file again; any other start failure propagates with
            // the file left unlocked.
            _fileLockService.LockFile(installerPath);
            return false;
        }
       
        return true;
    }
}
