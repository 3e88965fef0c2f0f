// Stand-in for WixToolset.BootstrapperApplicationApi, the interface of the WiX Burn engine, which hosts the
// installer's bootstrapper application and can't be had here. Only the members the installer calls: the
// enums, the event arguments and the engine/command interfaces. Engine.cs has the plain engine stand-in.
namespace WixToolset.BootstrapperApplicationApi
{
    public enum LaunchAction { Unknown, Help, Layout, UnsafeUninstall, Uninstall, Cache, Install, Modify, Repair, UpdateReplace, UpdateReplaceEmbedded }

    public enum Display { Unknown, Embedded, None, Passive, Full }

    public enum LogLevel { None, Standard, Verbose, Debug, Error }

    public enum RegistrationType { None, InProgress, Full }

    public enum ApplyRestart { None, RestartRequired, RestartInitiated }

    public enum PackageType { Unknown, Bundle, Exe, Msi, Msp, Msu }

    public interface IMbaCommand
    {
        string[] UnknownCommandLineArgs { get; }
    }

    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }
        Display Display { get; }
        IMbaCommand ParseCommandLine();
    }

    public interface IEngine
    {
        void Detect();
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void Quit(int exitCode);
        int CompareVersions(string version1, string version2);
        string GetVariableString(string name);
        string GetVariableVersion(string name);
        void Log(LogLevel level, string message);
    }

    public class CreateEventArgs(IEngine engine, IBootstrapperCommand command) : EventArgs
    {
        public IEngine Engine { get; } = engine;
        public IBootstrapperCommand Command { get; } = command;
    }

    public class CancellableHResultEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class DetectBeginEventArgs(RegistrationType registrationType) : CancellableHResultEventArgs
    {
        public RegistrationType RegistrationType { get; } = registrationType;
    }

    public class DetectRelatedBundleEventArgs(string productCode, string version) : CancellableHResultEventArgs
    {
        public string ProductCode { get; } = productCode;
        public string Version { get; } = version;
    }

    public class DetectRelatedMsiPackageEventArgs(string packageId, string version) : CancellableHResultEventArgs
    {
        public string PackageId { get; } = packageId;
        public string Version { get; } = version;
    }

    public class DetectRelatedBundlePackageEventArgs(string packageId, string version) : CancellableHResultEventArgs
    {
        public string PackageId { get; } = packageId;
        public string Version { get; } = version;
    }

    public class DetectCompleteEventArgs(int status) : EventArgs
    {
        public int Status { get; } = status;
    }

    public class PlanBeginEventArgs : CancellableHResultEventArgs;

    public class PlanCompleteEventArgs(int status) : EventArgs
    {
        public int Status { get; } = status;
    }

    public class ApplyBeginEventArgs(int phaseCount) : CancellableHResultEventArgs
    {
        public int PhaseCount { get; } = phaseCount;
    }

    public class ApplyCompleteEventArgs(int status, ApplyRestart restart) : EventArgs
    {
        public int Status { get; } = status;
        public ApplyRestart Restart { get; } = restart;
    }

    public class ExecutePackageBeginEventArgs(string packageId, bool shouldExecute) : CancellableHResultEventArgs
    {
        public string PackageId { get; } = packageId;
        public bool ShouldExecute { get; } = shouldExecute;
    }

    public class ExecutePackageCompleteEventArgs(string packageId, int status) : EventArgs
    {
        public string PackageId { get; } = packageId;
        public int Status { get; } = status;
    }

    public class PauseAutomaticUpdatesBeginEventArgs : EventArgs;

    public class SystemRestorePointBeginEventArgs : EventArgs;

    public class CacheProgressBaseEventArgs(int overallPercentage) : CancellableHResultEventArgs
    {
        public int OverallPercentage { get; } = overallPercentage;
    }

    public class CacheAcquireProgressEventArgs(int overallPercentage) : CacheProgressBaseEventArgs(overallPercentage);

    public class CacheContainerOrPayloadVerifyProgressEventArgs(int overallPercentage) : CacheProgressBaseEventArgs(overallPercentage);

    public class CachePayloadExtractProgressEventArgs(int overallPercentage) : CacheProgressBaseEventArgs(overallPercentage);

    public class CacheVerifyProgressEventArgs(int overallPercentage) : CacheProgressBaseEventArgs(overallPercentage);

    public class CacheCompleteEventArgs(int status) : EventArgs
    {
        public int Status { get; } = status;
    }

    public class ExecuteProgressEventArgs(int overallPercentage) : CancellableHResultEventArgs
    {
        public int OverallPercentage { get; } = overallPercentage;
    }
}
