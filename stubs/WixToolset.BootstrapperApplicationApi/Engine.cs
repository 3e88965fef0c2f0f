// Stand-in for WixToolset.BootstrapperApplicationApi (not served here): the bootstrapper application base
// and a plain engine in place of Burn. Burn itself (the bundle, MSI execution, elevation) is not rebuilt:
// the stand-in engine reads the action and display from the command line (-uninstall, -quiet, -passive),
// detects nothing installed, plans and applies with no packages, and turns Quit into the process exit code.
using System.Reflection;
using System.Xml.Linq;

namespace WixToolset.BootstrapperApplicationApi
{
    public abstract class BootstrapperApplication
    {
        protected IEngine engine = null!;

        public event EventHandler<DetectBeginEventArgs>? DetectBegin;
        public event EventHandler<DetectRelatedBundleEventArgs>? DetectRelatedBundle;
        public event EventHandler<DetectRelatedMsiPackageEventArgs>? DetectRelatedMsiPackage;
        public event EventHandler<DetectRelatedBundlePackageEventArgs>? DetectRelatedBundlePackage;
        public event EventHandler<DetectCompleteEventArgs>? DetectComplete;
        public event EventHandler<PlanBeginEventArgs>? PlanBegin;
        public event EventHandler<PlanCompleteEventArgs>? PlanComplete;
        public event EventHandler<ApplyBeginEventArgs>? ApplyBegin;
        public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;
        public event EventHandler<ExecutePackageBeginEventArgs>? ExecutePackageBegin;
        public event EventHandler<ExecutePackageCompleteEventArgs>? ExecutePackageComplete;
        public event EventHandler<PauseAutomaticUpdatesBeginEventArgs>? PauseAutomaticUpdatesBegin;
        public event EventHandler<SystemRestorePointBeginEventArgs>? SystemRestorePointBegin;
        public event EventHandler<CacheAcquireProgressEventArgs>? CacheAcquireProgress;
        public event EventHandler<CacheContainerOrPayloadVerifyProgressEventArgs>? CacheContainerOrPayloadVerifyProgress;
        public event EventHandler<CachePayloadExtractProgressEventArgs>? CachePayloadExtractProgress;
        public event EventHandler<CacheVerifyProgressEventArgs>? CacheVerifyProgress;
        public event EventHandler<CacheCompleteEventArgs>? CacheComplete;
        public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;

        protected abstract void Run();

        protected virtual void OnCreate(CreateEventArgs args) => engine = args.Engine;

        internal void Start(CreateEventArgs args)
        {
            OnCreate(args);
            Run();
        }

        internal void RaiseDetect()
        {
            DetectBegin?.Invoke(this, new DetectBeginEventArgs(RegistrationType.None));
            DetectComplete?.Invoke(this, new DetectCompleteEventArgs(0));
        }

        internal void RaisePlan()
        {
            PlanBegin?.Invoke(this, new PlanBeginEventArgs());
            PlanComplete?.Invoke(this, new PlanCompleteEventArgs(0));
        }

        internal void RaiseApply()
        {
            // Two phases, cache and execute, as raised below.
            var begin = new ApplyBeginEventArgs(2);
            ApplyBegin?.Invoke(this, begin);
            if (begin.Cancel)
            {
                ApplyComplete?.Invoke(this, new ApplyCompleteEventArgs(unchecked((int)0x800704C7), ApplyRestart.None));
                return;
            }

            CacheComplete?.Invoke(this, new CacheCompleteEventArgs(0));
            ExecuteProgress?.Invoke(this, new ExecuteProgressEventArgs(100));
            ApplyComplete?.Invoke(this, new ApplyCompleteEventArgs(0, ApplyRestart.None));
        }
    }

    public static class ManagedBootstrapperApplication
    {
        /// <summary>
        /// Hosts the application as Burn would: creates it with the command line's action and display,
        /// runs it on a single-threaded apartment and exits with the code it quits with.
        /// </summary>
        public static void Run(BootstrapperApplication application)
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            var engine = new StandInEngine(application);
            var thread = new Thread(() => application.Start(new CreateEventArgs(engine, new StandInCommand(args))));
            if (OperatingSystem.IsWindows())
            {
                thread.SetApartmentState(ApartmentState.STA);
            }

            thread.Start();
            thread.Join();
            Environment.ExitCode = engine.ExitCode;
        }
    }

    public sealed class BootstrapperApplicationData
    {
        /// <summary>
        /// Reads the bundle's package table from BootstrapperApplicationData.xml beside the application,
        /// when there is one.
        /// </summary>
        public BootstrapperApplicationData()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "BootstrapperApplicationData.xml");
            var packages = File.Exists(path)
                ? XDocument.Load(path).Descendants().Where(e => e.Name.LocalName == "WixPackageProperties")
                    .ToDictionary(e => (string)e.Attribute("Package")!, e => (IPackageInfo)new PackageInfo(
                        Enum.TryParse<PackageType>((string?)e.Attribute("PackageType"), true, out var type) ? type : PackageType.Unknown,
                        (string?)e.Attribute("DisplayName") ?? string.Empty))
                : [];
            Bundle = new BundleInfo(packages);
        }

        public IBundleInfo Bundle { get; }

        private sealed record BundleInfo(IDictionary<string, IPackageInfo> Packages) : IBundleInfo;

        private sealed record PackageInfo(PackageType Type, string DisplayName) : IPackageInfo;
    }

    public interface IBundleInfo
    {
        IDictionary<string, IPackageInfo> Packages { get; }
    }

    public interface IPackageInfo
    {
        PackageType Type { get; }
        string DisplayName { get; }
    }

    internal sealed class StandInCommand(string[] args) : IBootstrapperCommand, IMbaCommand
    {
        private static readonly string[] Known = ["-uninstall", "-quiet", "-q", "-passive", "-install"];

        public LaunchAction Action => args.Any(a => a.Equals("-uninstall", StringComparison.OrdinalIgnoreCase))
            ? LaunchAction.Uninstall
            : LaunchAction.Install;

        public Display Display => args.Any(a => a.Equals("-quiet", StringComparison.OrdinalIgnoreCase) || a.Equals("-q", StringComparison.OrdinalIgnoreCase))
            ? Display.None
            : args.Any(a => a.Equals("-passive", StringComparison.OrdinalIgnoreCase)) ? Display.Passive : Display.Full;

        public string[] UnknownCommandLineArgs => args.Where(a => !Known.Contains(a, StringComparer.OrdinalIgnoreCase)).ToArray();

        public IMbaCommand ParseCommandLine() => this;
    }

    internal sealed class StandInEngine(BootstrapperApplication application) : IEngine
    {
        private readonly Dictionary<string, string> _variables = new(StringComparer.Ordinal)
        {
            ["WixBundleVersion"] = (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0)).ToString(),
            ["WixBundleName"] = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty,
            ["WixBundleOriginalSource"] = Environment.ProcessPath ?? string.Empty,
            ["WixBundleLog"] = Path.Combine(Path.GetTempPath(), "TordaRen.Installer.log"),
        };

        public int ExitCode { get; private set; }

        public void Detect() => application.RaiseDetect();

        public void Plan(LaunchAction action) => application.RaisePlan();

        public void Apply(IntPtr hwndParent) => application.RaiseApply();

        public void Quit(int exitCode) => ExitCode = exitCode;

        public int CompareVersions(string version1, string version2)
            => Version.Parse(version1.TrimStart('v', 'V')).CompareTo(Version.Parse(version2.TrimStart('v', 'V')));

        public string GetVariableString(string name) => _variables.TryGetValue(name, out var value) ? value : string.Empty;

        public string GetVariableVersion(string name) => GetVariableString(name);

        public void Log(LogLevel level, string message)
            => File.AppendAllText(GetVariableString("WixBundleLog"), $"{DateTime.Now:O} [{level}] {message}{Environment.NewLine}");
    }
}
