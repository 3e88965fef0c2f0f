/*
 * Holds product names, file names and identifiers as one set of shared values. The string values
 * are compile-time constants, and some of them are joined from AppBaseName or AppName. The Guid
 * values are static readonly because a Guid cannot be const, and they are parsed once when the
 * class is initialized.
 */
using System;

namespace TordaRen.Build.Variables;

/// <summary>
/// Shared product identifiers. Many values derive from AppBaseName, so renaming it changes service,
/// pipe, folder and driver names together, e.g. "TordaRen" gives ProgressTrackingPipeName
/// "TordaRenUpdateProgress".
/// </summary>
internal static class BuildConfig
{
	public const string AppBaseName = "TordaRen";

	public const string AppName = "TordaRenVPN";

	public const string AppDisplayName = AppBaseName + " VPN";

	public const string AppExeFileName = "TordaRen.App.exe";

	public const string AppLauncherExeFileName = AppName + ".exe";

	/// <summary>
	/// This name is a literal and is not built from AppBaseName, so renaming AppBaseName leaves the
	/// service name and its executable name unchanged.
	/// </summary>
	public const string ServiceName = "tordarenvpn-service";

	public const string ServiceNormalName = AppBaseName + "Service";

	public const string ServiceExeFileName = "tordarenvpn-service.exe";

	public const string AppManufacturer = AppBaseName;

	public const string EntropyKeyName = "Entropy";

	public const string UserCredentialsFileName = "user.dat";

	public const string ProgressTrackingPipeName = AppBaseName + "UpdateProgress";

	public const string UpdateStagingFolderName = AppBaseName + "VPN-Update";

	public const string AppUpdateInstallerArgument = "-appupdate";

	public static readonly Guid PermanentProviderGuid = Guid.Parse("{417D65B6-7725-42FE-8F14-02AB2DDCE1B9}");

	public static readonly Guid PermanentSublayerGuid = Guid.Parse("{A879C86B-EB37-4872-8445-9C7B77532F61}");

	/// <summary>
	/// WintunAdapter.Create passes this as the requested GUID of every adapter it creates.
	/// </summary>
	public static readonly Guid Ikev2AdapterGuid = Guid.Parse("{B574982D-3030-4107-B9E1-96FF0E40B035}");

	public const string CalloutDriverName = AppBaseName + "CalloutDriver";

	public const string CalloutDriverSysFileName = CalloutDriverName + ".sys";

	public const string CalloutDriverDisplayName = AppBaseName + " Callout Driver";
}
