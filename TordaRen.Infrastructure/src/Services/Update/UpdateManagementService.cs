/*
 * Runs the app's update cycle. It fetches the manifest for the configured update channel and
 * compares versions. It then gets an installer onto disk whose checksum matches, locks the file,
 * and hands its path and checksum to the RPC controller to install. Checks begin after startup,
 * with a delayed first check and a repeating timer. They also run after resume from suspend, or
 * are deferred until internet access returns. CheckForUpdateAsync and PrepareUpdateFileAsync share
 * one AsyncLock and return at once instead of waiting while it is held, and every state change is
 * announced as an UpdateStateChangedMessage.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Timers;
using TordaRen.Common;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Common.FileSystem;
using TordaRen.Common.Network;
using TordaRen.Common.PowerEvents;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Exceptions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.Update;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contracts;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace TordaRen.Infrastructure.Services.Update;

public sealed class UpdateManagementService : IUpdateManagementService, IAfterInit, IAppEvent, IAfterStartup,
    IRecipient<SettingChangedMessage>, IRecipient<NetworkConnectionStatusChangedMessage>, IDisposable
{
    /// <summary>
    /// The first check waits this long after startup. It is skipped if a check has already run by
    /// then, or if the setting was turned off, because both clear _doInitialCheck.
    /// </summary>
    private static readonly TimeSpan InitialUpdateDelay = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Used only for the required-update check after resume. It retries any exception thrown by the
    /// wrapped call up to three times, with waits computed by NetworkUtils.CalculateRetryDelay.
    /// </summary>
    private static readonly AsyncRetryPolicy RequiredUpdateAfterSleepCheckRetryPolicy = Policy
        .Handle<Exception>()
        .WaitAndRetryAsync(3, NetworkUtils.CalculateRetryDelay);

    private readonly TordaRen.Rpc.Contracts.IRpcContractController _rpc;
    private readonly IMessenger _messenger;
    private readonly IAppSettings _appSettings;
    private readonly IFileLockService _fileLockService;
    private readonly UpdateDownloader _downloader;
    private readonly ILogger<UpdateManagementService> _logger;

    private readonly string _updateCheckUrl;
    /// <summary>
    /// Its Elapsed handler runs a full update check each interval. It is started only in
    /// OnAfterStartup when CheckForUpdates is on, and it is toggled later by setting changes.
    /// </summary>
    private readonly System.Timers.Timer _updateCheckTimer;

    /// <summary>
    /// Guards both checking and file preparation so only one runs at a time. Callers use
    /// TryLockAsync and drop the request when it is busy.
    /// </summary>
    private readonly AsyncLock _checkLock = new();
    /// <summary>
    /// Cleared by the first core check, so the delayed initial check does not repeat a check that
    /// already ran.
    /// </summary>
    private bool _doInitialCheck = true;

    /// <summary>
    /// Set when the machine resumes without internet access. It is consumed once by the next
    /// network status message that reports access.
    /// </summary>
    private bool _checkRequiredUpdateWhenInternetArrives;
    /// <summary>
    /// Holds the update found by the last check that still needs downloading.
    /// DownloadAvailableUpdateAsync reads it.
    /// </summary>
    private UpdateInfo? _availableUpdateInfo;


    int IAppEvent.Weight => 3;

    /// <summary>
    /// Set together with LatestUpdateInstallerChecksum only after the file is locked, and cleared
    /// together with it whenever the file is deleted.
    /// </summary>
    public string? LatestUpdateInstallerPath { get; private set; }
    public string? LatestUpdateInstallerChecksum { get; private set; }

    /// <summary>
    /// Assigned once during OnAfterInit. It stays null when the request fails, the channel is
    /// absent, or the installed version already meets the minimum.
    /// </summary>
    public UpdateInfo? PendingRequiredUpdateInfo { get; private set; }

    public UpdateManagementService(
        TordaRen.Rpc.Contracts.IRpcContractController rpc,
        IMessenger messenger,
        IAppSettings appSettings,
        IFileLockService fileLockService,
        UpdateDownloader downloader,
        IAppConfiguration appConfig,
        INetworkConnectionStatusService networkConnectionStatusService,
        ISystemPowerMonitor systemPowerMonitor,
        ILogger<UpdateManagementService> logger)
    {
        _rpc = rpc;
        _messenger = messenger;
        _appSettings = appSettings;
        _fileLockService = fileLockService;
        _downloader = downloader;
        _logger = logger;


        _updateCheckUrl = appConfig.UpdateOptions.UpdateCheckUrl;
        _updateCheckTimer = new System.Timers.Timer(appConfig.UpdateOptions.UpdateCheckInterval);
        _updateCheckTimer.Elapsed += OnUpdateCheckTimerElapsed;

        // After resume, a required update is checked and prepared right away if online. Otherwise
        // the check is deferred to the network status handler.
        systemPowerMonitor.ResumedSuspend += (_, _) =>
        {
            if (networkConnectionStatusService.HasInternetAccess)
            {
                CheckForRequiredUpdatesAsync().SafeIgnore(_logger, LogLevel.Error);
            }
            else
            {
                _checkRequiredUpdateWhenInternetArrives = true;
            }
        };
    }

    public async Task OnAfterInit()
    {
        PendingRequiredUpdateInfo = await TryGetRequiredUpdateInfoAsync();
    }

    private async Task<UpdateInfo?> TryGetRequiredUpdateInfoAsync()
    {
        UpdateInfo? update;

        try
        {
            using var updateClient = CreateUpdateClient();
            update = await TryGetUpdateInfoForChannelAsync(updateClient, _appSettings.UpdateChannel);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to check for required update");
            return null;
        }

        // A null result means the manifest had no entry for the channel.
        if (update is not { } updateInfo)
        {
            return null;
        }

        // Returns the info only when the installed version is below the minimum. For example,
        // installed 2.0 with minimum 2.1 returns it, and installed 2.1 returns null.
        return AppVersionManager.GetInstalledAppVersion() < updateInfo.MinSupportedVersion ? updateInfo : null;
    }

    public Task OnAfterStartup()
    {
        if (_appSettings.CheckForUpdates)
        {
            // Fire-and-forget. SafeIgnore logs any failure at Error level.
            RunInitialCheckAfterDelayAsync().SafeIgnore(_logger, LogLevel.Error);
            _updateCheckTimer.Start();
        }

        return Task.CompletedTask;
    }

    private async Task RunInitialCheckAfterDelayAsync()
    {
        await Task.Delay(InitialUpdateDelay);

        if (_doInitialCheck)
        {
            await CheckForUpdateAsync();
        }
    }

    public async Task CheckForUpdateAsync()
    {
        // A null lock means another check or preparation holds it. Disposing the lock releases it
        // when the method ends.
        using var checkLock = await _checkLock.TryLockAsync();
        if (checkLock is null)
        {
            return;
        }

        await CheckForUpdateCoreAsync();
    }

    public void CancelDownload() => _downloader.Cancel();

    private async Task CheckForUpdateCoreAsync()
    {
        // Cleared before the request, even if it later fails, so the pending delayed initial check
        // becomes a no-op.
        _doInitialCheck = false;

        _logger.LogInformation("Starting update cycle");

        PublishUpdateStatusChanged(UpdateStatus.Checking);

        using var updateClient = CreateUpdateClient();

        UpdateChannel updateChannel = _appSettings.UpdateChannel;

        UpdateInfo? fetchedUpdateInfo;

        try
        {
            _logger.LogInformation("Requesting update info from {UpdateCheckUrl}", _updateCheckUrl);
            long startTime = Stopwatch.GetTimestamp();
            fetchedUpdateInfo = await TryGetUpdateInfoForChannelAsync(updateClient, updateChannel);
            _logger.LogInformation("Update info request successfully completed in {TotalMilliseconds}ms", Stopwatch.GetElapsedTime(startTime).TotalMilliseconds);
        }
        catch (Exception e)
        {
            // HTTP failures are logged as warnings, and anything else, such as a malformed
            // manifest, as an error.
            _logger.Log(e is HttpRequestException ? LogLevel.Warning : LogLevel.Error, e, "Error while checking for update");
            PublishUpdateStatusChanged(UpdateStatus.CheckFailed);
            return;
        }

        if (fetchedUpdateInfo is not { } updateInfo)
        {
            _logger.LogWarning("Unable to find update info for channel {UpdateChannel}", updateChannel);
            PublishUpdateStatusChanged(UpdateStatus.CheckFailed);
            return;
        }

        // Recorded only when the manifest was read and contained the channel.
        _appSettings.LastUpdateCheckAt = DateTime.Now;
        // For example, installed 1.4 against manifest 1.4 reports UpToDate, while 1.3 continues to
        // the download steps.
        if (AppVersionManager.GetInstalledAppVersion() >= updateInfo.Version)
        {
            _logger.LogInformation("Latest version of the app in channel {UpdateChannel} is already installed", updateChannel);
            PublishUpdateStatusChanged(UpdateStatus.UpToDate);
            return;
        }

        // If a verified installer is already on disk, ReadyToInstall is published and
        // _availableUpdateInfo stays unset.
        if (await TryUseExistingUpdateFileAsync(updateInfo))
        {
            return;
        }

        // The download is not started here. It waits for an explicit DownloadAvailableUpdateAsync
        // call.
        _availableUpdateInfo = updateInfo;
        PublishUpdateStatusChanged(UpdateStatus.UpdateAvailable, updateInfo.Version, IsUpdateRequired(updateInfo), updateInfo.Changelog);
    }

    private async Task<bool> TryUseExistingUpdateFileAsync(UpdateInfo updateInfo)
    {
        // An unparsable URL returns false, so the caller reports UpdateAvailable. Any later
        // preparation then reports DownloadFailed.
        if (Uri.TryCreate(updateInfo.DownloadUrl, UriKind.Absolute, out var downloadUri))
        {
            var downloadFilePath = UpdateFile.ResolveDownloadPath(downloadUri);

            if (!File.Exists(downloadFilePath) ||
                !await UpdateFile.MatchesChecksumAsync(downloadFilePath, updateInfo.Checksum))
            {
                return false;
            }

            // The file is locked before its path is published, so it stays held until
            // StartUpdateAsync unlocks it.
            _fileLockService.LockFile(downloadFilePath);

            LatestUpdateInstallerPath = downloadFilePath;
            LatestUpdateInstallerChecksum = updateInfo.Checksum;

            PublishUpdateStatusChanged(UpdateStatus.ReadyToInstall, updateInfo.Version, IsUpdateRequired(updateInfo),
                updateInfo.Changelog);
            return true;
        }

        return false;
    }

    public async Task DownloadAvailableUpdateAsync()
    {
        if (_availableUpdateInfo is not { } info)
        {
            return;
        }

        await PrepareUpdateFileAsync(info);
    }

    public async Task PrepareUpdateFileAsync(UpdateInfo updateInfo)
    {
        using var checkLock = await _checkLock.TryLockAsync();
        if (checkLock is null)
        {
            return;
        }

        using var client = CreateUpdateClient();
        await PrepareUpdateFileCoreAsync(client, updateInfo);
    }

    /// <summary>
    /// Publishes ReadyToInstall, VerificationFailed or DownloadFailed. A failed HEAD request or too
    /// little disk space throws to the caller instead of publishing a status.
    /// </summary>
    private async Task PrepareUpdateFileCoreAsync(System.Net.Http.HttpClient updateClient, UpdateInfo updateInfo)
    {
        if (!Uri.TryCreate(updateInfo.DownloadUrl, UriKind.Absolute, out var downloadUri))
        {
            _logger.LogError("Cannot parse update download URL");
            PublishUpdateStatusChanged(UpdateStatus.DownloadFailed);
            return;
        }

        var downloadFilePath = UpdateFile.ResolveDownloadPath(downloadUri);

        // A HEAD request learns the installer size before anything is written.
        // EnsureSuccessStatusCode throws HttpRequestException on an error status.
        using (var headRequest = new HttpRequestMessage(HttpMethod.Head, downloadUri))
        using (var headResponse = await updateClient.SendAsync(headRequest))
        {
            headResponse.EnsureSuccessStatusCode();

            long? contentLength = headResponse.Content.Headers.ContentLength;
            if (contentLength.HasValue)
            {
                var driveFreeSpace = new DriveInfo(Path.GetPathRoot(downloadFilePath)!).AvailableFreeSpace;
                // Requires the content length plus 100 MiB of free space. For example, an 80 MiB
                // installer needs at least 180 MiB free on that drive. Without a Content-Length
                // header the check is skipped.
                if (driveFreeSpace < contentLength.Value + 100L * 1024L * 1024L)
                {
                    throw new NotEnoughDiskSpaceException();
                }
            }
        }

        // Remembered so that a stale file already on disk gets one fresh download, while a
        // mismatch on a file just downloaded fails at once.
        var updateCandidateFileExists = File.Exists(downloadFilePath);
        if (!updateCandidateFileExists)
        {
            _logger.LogInformation("Update file was not found inside update folder, downloading");
            Directory.CreateDirectory(Path.GetDirectoryName(downloadFilePath)!);
            // When the downloader reports false, this method returns without publishing any
            // status.
            if (!await _downloader.DownloadAsync(updateClient, downloadUri, downloadFilePath, updateInfo.Version))
            {
                return;
            }
        }
        else
        {
            _logger.LogInformation("Update file already exists inside update folder");
        }

        var expectedChecksum = updateInfo.Checksum;
        // The file is locked and its path published before verification. Every mismatch branch
        // below undoes both.
        LockUpdateFile(downloadFilePath);

        if (!await UpdateFile.MatchesChecksumAsync(downloadFilePath, expectedChecksum))
        {
            if (updateCandidateFileExists)
            {
                _logger.LogWarning("Existing update file did not match the checksum, downloading updated file");
                // The file is unlocked before deletion, and both installer properties are cleared
                // so StartUpdateAsync cannot use them.
                _fileLockService.UnlockFile(downloadFilePath);
                UpdateFile.TryDelete(downloadFilePath, _logger);
                LatestUpdateInstallerPath = null;
                LatestUpdateInstallerChecksum = null;

                if (!await _downloader.DownloadAsync(updateClient, downloadUri, downloadFilePath, updateInfo.Version))
                {
                    return;
                }
                
                // The second mismatch is final, and no further downloads are tried.
                if (!await UpdateFile.MatchesChecksumAsync(downloadFilePath, expectedChecksum))
                {
                    _logger.LogError("Checksum for downloaded update file differ from expected");
                    _fileLockService.UnlockFile(downloadFilePath);
                    UpdateFile.TryDelete(downloadFilePath, _logger);
                    LatestUpdateInstallerPath = null;
                    LatestUpdateInstallerChecksum = null;
                    PublishUpdateStatusChanged(UpdateStatus.VerificationFailed);
                    return;
                }

                LockUpdateFile(downloadFilePath);
                PublishUpdateStatusChanged(UpdateStatus.ReadyToInstall, updateInfo.Version, IsUpdateRequired(updateInfo),
                    updateInfo.Changelog);
                return;
            }

            _logger.LogError("Checksum for downloaded update file differ from expected");
            _fileLockService.UnlockFile(downloadFilePath);
            UpdateFile.TryDelete(downloadFilePath, _logger);
            LatestUpdateInstallerPath = null;
            LatestUpdateInstallerChecksum = null;
            PublishUpdateStatusChanged(UpdateStatus.VerificationFailed);
            return;
        }

        PublishUpdateStatusChanged(UpdateStatus.ReadyToInstall, updateInfo.Version, IsUpdateRequired(updateInfo),
            updateInfo.Changelog);

        // Captures expectedChecksum so the path and checksum are always set as a pair.
        void LockUpdateFile(string path)
        {
            _fileLockService.LockFile(path);
            LatestUpdateInstallerPath = path;
            LatestUpdateInstallerChecksum = expectedChecksum;
        }
    }

    /// <summary>
    /// Uses the same rule as TryGetRequiredUpdateInfoAsync: required means the installed version is
    /// below MinSupportedVersion.
    /// </summary>
    private static bool IsUpdateRequired(UpdateInfo updateInfo)
        => updateInfo.MinSupportedVersion > AppVersionManager.GetInstalledAppVersion();

    public async Task StartUpdateAsync()
    {
        // Both values are set only by a successful lock of a verified file, so this fails if no
        // preparation has finished.
        if (LatestUpdateInstallerPath is null || LatestUpdateInstallerChecksum is null)
        {
            throw new InvalidOperationException(
                "Trying to start update without valid update file path. Most likely didn't properly completed update check");
        }

        // The lock is released before the path and checksum go to the RPC call, which runs without
        // cancellation.
        _fileLockService.UnlockFile(LatestUpdateInstallerPath);

        await _rpc.StartUpdate(LatestUpdateInstallerPath, LatestUpdateInstallerChecksum, CancellationToken.None);
    }

    private void OnUpdateCheckTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        CheckForUpdateAsync().SafeIgnore(_logger, LogLevel.Error);
    }

    public void Receive(SettingChangedMessage message)
    {
        if (message.SettingName == nameof(_appSettings.CheckForUpdates))
        {
            bool checkForUpdates = _appSettings.CheckForUpdates;
            // Enabling re-arms _doInitialCheck, so a still-pending delayed check will run.
            // Disabling it makes that check a no-op.
            _updateCheckTimer.Enabled = checkForUpdates;
            _doInitialCheck = checkForUpdates;
        }
    }

    public void Receive(NetworkConnectionStatusChangedMessage message)
    {
        // The flag is cleared before the check starts, so several connectivity messages trigger
        // only one check.
        if (_checkRequiredUpdateWhenInternetArrives && message.HasInternetAccess)
        {
            _checkRequiredUpdateWhenInternetArrives = false;
            CheckForRequiredUpdatesAsync().SafeIgnore(_logger, LogLevel.Error);
        }
    }

    public void Dispose()
    {
        // The handler is detached before disposal so a late tick does not start a check.
        _updateCheckTimer.Elapsed -= OnUpdateCheckTimerElapsed;
        _updateCheckTimer.Dispose();
    }

    private async Task CheckForRequiredUpdatesAsync()
    {
        // A null result, meaning no required update or a failed request, ends the method without
        // doing anything.
        UpdateInfo? updateInfo = await RequiredUpdateAfterSleepCheckRetryPolicy.ExecuteAsync(TryGetRequiredUpdateInfoAsync);
        // UpdateInfo is a value type, so the nullable form exposes HasValue and Value.
        if (updateInfo.HasValue)
        {
            // Goes through the shared lock, so it is skipped if a check or download is already
            // running.
            await PrepareUpdateFileAsync(updateInfo.Value);
        }
    }

    private async Task<UpdateInfo?> TryGetUpdateInfoForChannelAsync(System.Net.Http.HttpClient updateClient, UpdateChannel updateChannel)
    {
        // GetStreamAsync throws on an error status code, so callers see failures as exceptions
        // rather than null.
        await using var responseStream = await updateClient.GetStreamAsync(_updateCheckUrl);
        return await UpdateManifest.ReadChannelInfoAsync(responseStream, updateChannel, AppVersionManager.GetInstalledAppVersion());
    }

    /// <summary>
    /// Each operation creates its own client with a three-minute timeout and disposes it when done.
    /// </summary>
    private static System.Net.Http.HttpClient CreateUpdateClient() => new() { Timeout = TimeSpan.FromMinutes(3) };

    private void PublishUpdateStatusChanged(UpdateStatus updateStatus, Version? updateVersion = null, bool isRequired = false,
        Changelog? changelog = null)
    {
        // Sent on a background thread, so recipients must not assume they are on the UI thread.
        _messenger.SendOnBackgroundThread(new UpdateStateChangedMessage(updateStatus, updateVersion, isRequired, changelog));
    }
}
