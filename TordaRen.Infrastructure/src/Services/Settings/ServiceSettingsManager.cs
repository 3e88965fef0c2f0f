/*
 * Forwards stop-service, start-type and crash-report settings to the settings service client. Each
 * call is awaited with ConfigureAwait(false), so continuations do not return to the caller's
 * context, and the client's exceptions reach the caller unchanged.
 */
using TordaRen.Core.Interfaces;
using TordaRen.Core.Settings;

namespace TordaRen.Infrastructure.Services.Settings;

public class ServiceSettingsManager : IServiceSettingsManager
{
    private readonly SettingsServiceClient _client;

    public ServiceSettingsManager(SettingsServiceClient client)
    {
        _client = client;
    }

    public async Task StopService(string serviceName)
    {
        await _client.StopService(serviceName).ConfigureAwait(false);
    }

    public async Task SetStartType(string serviceName, bool autoStart)
    {
        await _client.SetStartType(serviceName, autoStart).ConfigureAwait(false);
    }

    public async Task SetSendCrashReport(bool isOn)
    {
        await _client.SetSendCrashReport(isOn).ConfigureAwait(false);
    }
}
