using System.Diagnostics;
using Xunit;

namespace TordaRen.Tests.Tunnel;

/// <summary>
/// The local strongSwan responder (stubs/strongswan/charon.sh), started per test with the ESP proposals it
/// should accept and stopped at the end. Tests that use it run one at a time.
/// </summary>
public sealed class StrongSwan : IDisposable
{
    public const string User = "tester@tordaren.test";
    public const string Password = "Tunnel-Test-Passw0rd";

    private static readonly string Script = FindScript();

    public void Start(string espProposals) => Run("start", espProposals);

    public void Dispose() => Run("stop");

    private static void Run(params string[] args)
    {
        var start = new ProcessStartInfo("bash") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Script);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"charon.sh {string.Join(' ', args)} failed: {error}");
    }

    private static string FindScript()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs", "strongswan", "charon.sh");
            if (File.Exists(candidate))
                return candidate;
        }
        throw new FileNotFoundException("stubs/strongswan/charon.sh not found above the test output folder");
    }

    public static string CaCertificatePath()
    {
        var script = new FileInfo(Script);
        return Path.Combine(script.Directory!.Parent!.Parent!.FullName,
            "TordaRen.Service", "src", "TordaRen", "Service", "Features", "Vpn", "Connections", "Ikev2", "Resources", "server.cer");
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StrongSwanCollection
{
    public const string Name = "strongSwan";
}
