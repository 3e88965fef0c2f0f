namespace TordaRen.Contract.Entities.Update;

/// <summary>
/// Update check and install states.
/// </summary>
public enum UpdateStatus : byte
{
    /// <summary>
    /// Values are explicit. Each failure state sits right after the step that failed.
    /// </summary>
    NotYetRun = 0,
    Checking = 1,
    CheckFailed = 2,
    Downloading = 3,
    DownloadFailed = 4,
    VerificationFailed = 5,
    UpdateAvailable = 6,
    ReadyToInstall = 7,
    UpToDate = 8,
}
