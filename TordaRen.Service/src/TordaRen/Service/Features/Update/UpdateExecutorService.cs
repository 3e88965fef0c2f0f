using TordaRen.Common.AppPaths;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Security.Cryptography;

namespace TordaRen.Service.Features.Update;

public sealed class UpdateExecutorService : IUpdateExecutorService
{
    private readonly IAppPathsProvider _appPathsProvider;
    private readonly ILogger<UpdateExecutorService> _logger;

    public UpdateExecutorService(IAppPathsProvider appPathsProvider, ILogger<UpdateExecutorService> logger)
    {
        _appPathsProvider = appPathsProvider;
        _logger = logger;
    }

    /// <summary>
    /// Runs the update runner on the installer only when the file's SHA-512 is the one the update manifest
    /// announced, so a file swapped after download is never run with the service's rights.
    /// </summary>
    public void StartUpdate(string updateInstallerPath, string expectedSha512)
    {
        string actualSha512;
        using (var installer = File.OpenRead(updateInstallerPath))
        {
            actualSha512 = Convert.ToHexString(SHA512.HashData(installer));
        }

        if (!string.Equals(actualSha512, expectedSha512, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Update installer {Path} does not match the expected SHA-512; not started", updateInstallerPath);
            throw new InvalidDataException("The update installer's SHA-512 does not match the expected value.");
        }

        var processStartInfo = new ProcessStartInfo
        {
            FileName = _appPathsProvider.UpdateRunnerExecutablePath,
            ArgumentList =
            {
                updateInstallerPath
            },
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        _logger.LogInformation("Launching update runner");
        Process.Start(processStartInfo);
    }
}
