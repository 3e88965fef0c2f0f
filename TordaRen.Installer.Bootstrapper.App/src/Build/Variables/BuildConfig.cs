/*
 * Shared build constants: file, service, driver and pipe names plus fixed GUIDs; the GUIDs are
 * parsed once, when the class is first used.
 */
using System;

namespace TordaRen.Build.Variables;

/// <summary>
/// Build-time configuration values.
/// </summary>
internal static class BuildConfig
{
    public const string AppBaseName = "TordaRen";
    public const string AppName = "TordaRenVPN";
    public const string AppDisplayName = "TordaRen VPN";
    public const string AppExeFileName = "TordaRen.App.exe";
    public const string AppLauncherExeFileName = "TordaRenVPN.exe";
    public const string ServiceName = "tordarenvpn-service";
    public const string ServiceNormalName = "TordaRenService";
    public const string ServiceExeFileName = "tordarenvpn-service.exe";
    public const string AppManufacturer = "TordaRen";
    public const string EntropyKeyName = "Entropy";
    public const string UserCredentialsFileName = "user.dat";
    /// <summary>
    /// SilentRunner serves this pipe, writing one Int32 total-progress value per message.
    /// </summary>
    public const string ProgressTrackingPipeName = "TordaRenUpdateProgress";
    /// <summary>
    /// IsLaunchedByApp counts a bundle source path as an update when any directory segment equals
    /// this, ignoring case.
    /// </summary>
    public const string UpdateStagingFolderName = "TordaRenVPN-Update";
    /// <summary>
    /// Matched, ignoring case, against unrecognized bundle command-line arguments to allow a silent
    /// install over an installed version.
    /// </summary>
    public const string AppUpdateInstallerArgument = "-appupdate";
    public const string CalloutDriverName = "TordaRenCalloutDriver";
    public const string CalloutDriverSysFileName = "TordaRenCalloutDriver.sys";
    public const string CalloutDriverDisplayName = "TordaRen Callout Driver";

    public static readonly Guid PermanentProviderGuid = Guid.Parse("{417D65B6-7725-42FE-8F14-02AB2DDCE1B9}");
    public static readonly Guid PermanentSublayerGuid = Guid.Parse("{A879C86B-EB37-4872-8445-9C7B77532F61}");
    public static readonly Guid Ikev2AdapterGuid = Guid.Parse("{B574982D-3030-4107-B9E1-96FF0E40B035}");
}
