/*
 * Holds the fixed names, file names, pipe names, installer arguments and identifiers shared across
 * the build as constants and read-only fields. There is no state or logic beyond parsing three
 * GUIDs.
 */
using System;

namespace TordaRen.Build.Variables
{
    internal static class BuildConfig
    {
        /// <summary>
        /// These are const, so their values are copied into each compiled use site; changing one
        /// means rebuilding every user.
        /// </summary>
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
        public const string ProgressTrackingPipeName = "TordaRenUpdateProgress";
        public const string UpdateStagingFolderName = "TordaRenVPN-Update";
        public const string AppUpdateInstallerArgument = "-appupdate";
        public const string CalloutDriverName = "TordaRenCalloutDriver";
        public const string CalloutDriverSysFileName = "TordaRenCalloutDriver.sys";
        public const string CalloutDriverDisplayName = "TordaRen Callout Driver";
        /// <summary>
        /// Guid.Parse runs once, during static initialization of the class. A malformed string
        /// would throw there, and every later access to the class would then fail.
        /// </summary>
        public static readonly Guid PermanentProviderGuid = Guid.Parse("{417D65B6-7725-42FE-8F14-02AB2DDCE1B9}");
        public static readonly Guid PermanentSublayerGuid = Guid.Parse("{A879C86B-EB37-4872-8445-9C7B77532F61}");
        public static readonly Guid Ikev2AdapterGuid = Guid.Parse("{B574982D-3030-4107-B9E1-96FF0E40B035}");
    }
}
