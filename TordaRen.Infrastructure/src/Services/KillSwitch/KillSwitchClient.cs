/*
 * Sends internet kill switch settings as a command through the injected command source.
 */
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.ProcessCommunication.ServiceProxy.KillSwitch;

namespace TordaRen.Infrastructure.Services.KillSwitch;

public class KillSwitchClient
{
    private readonly ICommandSource _commandSource;

    public KillSwitchClient(ICommandSource commandSource)
    {
        _commandSource = commandSource;
    }

    public Task SetInternetKillSwitch(InternetKillSwitchSettingsRequest request)
    {
        // No cancellation is passed, and a failure propagates to the caller, where
        // KillSwitchSettingsManager catches and logs it.
        return _commandSource.Command(request, CancellationToken.None);
    }
}
