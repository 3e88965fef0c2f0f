/*
 * Declares the update steps (check, download, cancel, prepare an installer, start) and exposes the
 * installer path, its checksum and any pending required update.
 */
using TordaRen.Contract.Entities.Update;

namespace TordaRen.Infrastructure.Services.Update;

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
