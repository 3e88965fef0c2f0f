/*
 * Update workflow of checking, downloading, cancelling a download, preparing a file from
 * UpdateInfo, and starting. Nullable properties expose the installer path, checksum and pending
 * required update.
 */
using TordaRen.Contract.Entities.Update;

namespace TordaRen.Core.Interfaces.Update;

public interface IUpdateManagementService
{
    string? LatestUpdateInstallerPath { get; }
    string? LatestUpdateInstallerChecksum { get; }
    UpdateInfo? PendingRequiredUpdateInfo { get; }
    
    Task CheckForUpdateAsync();
    Task DownloadAvailableUpdateAsync();
    void CancelDownload();
    Task PrepareUpdateFileAsync(UpdateInfo updateInfo);
    Task StartUpdateAsync();
}
