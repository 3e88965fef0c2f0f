using TordaRen.Service.Interfaces.Update;
using TordaRen.Common.AppPaths;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace TordaRen.Service.Services.Update;

public sealed class UpdateExecutorService : IUpdateExecutorService
{
    private readonly IAppPathsProvider _appPathsProvider;
    private readonly ILogger<UpdateExecutorService> _logger;

    public UpdateExecutorService(IAppPathsProvider appPathsProvider, ILogger<UpdateExecutorService> logger)
    {
        _appPathsProvider = appPathsProvider;
        _logger = logger;
    }

    public void StartUpdate(string updateInstallerPath)
    {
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
