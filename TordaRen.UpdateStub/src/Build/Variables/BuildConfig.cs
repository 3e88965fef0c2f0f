/*
 * Compile-time names and identifiers for the app, its service, its callout driver, its update
 * files and its progress pipe. Most names are built from AppBaseName or AppName by constant string
 * interpolation. Three fixed GUIDs are parsed once when the type is first used.
 */
namespace TordaRen.Build.Variables;

internal static class BuildConfig
{
    public const string AppBaseName = "TordaRen";
    public const string AppName = "TordaRenVPN";
    public const string AppDisplayName = "TordaRen VPN";
    /// <summary>
    /// Resolves to "TordaRen.App.exe".
    /// </summary>
    public const string AppExeFileName = $"{AppBaseName}.App.exe";
    /// <summary>
    /// Resolves to "TordaRenVPN.exe".
    /// </summary>
    public const string AppLauncherExeFileName = $"{AppName}.exe";
    public const string ServiceName = "tordarenvpn-service";
    public const string ServiceNormalName = $"{AppBaseName}Service";
    /// <summary>
    /// Resolves to "tordarenvpn-service.exe".
    /// </summary>
    public const string ServiceExeFileName = $"{ServiceName}.exe";
    public const string AppManufacturer = "TordaRen";
    public const string EntropyKeyName = "Entropy";
    public const string UserCredentialsFileName = "user.dat";
    /// <summary>
    /// Resolves to "TordaRenUpdateProgress"; the installer's pipe server must open this exact name.
    /// </summary>
    public const string ProgressTrackingPipeName = $"{AppBaseName}UpdateProgress";
    /// <summary>
    /// Resolves to "TordaRenVPN-Update".
    /// </summary>
    public const string UpdateStagingFolderName = $"{AppName}-Update";
    public const string AppUpdateInstallerArgument = "-appupdate";
    public const string CalloutDriverName = $"{AppBaseName}CalloutDriver";
    /// <summary>
    /// Resolves to "TordaRenCalloutDriver.sys".
    /// </summary>
    public const string CalloutDriverSysFileName = $"{CalloutDriverName}.sys";
    public const string CalloutDriverDisplayName = $"{AppBaseName} Callout Driver";

    /// <summary>
    /// Guid values cannot be const, so these are static readonly and are parsed when the class is
    /// initialized.
    /// </summary>
    public static readonly Guid PermanentProviderGuid =
        Guid.Parse("{417D65B6-7725-42FE-8F14-02AB2DDCE1B9}");

    public static readonly Guid PermanentSublayerGuid =
        Guid.Parse("{A879C86B-EB37-4872-8445-9C7B77532F61}");

    public static readonly Guid Ikev2AdapterGuid =
        Guid.Parse("{B574982D-3030-4107-B9E1-96FF0E40B035}");
}
