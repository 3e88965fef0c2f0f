namespace TordaRen.Infrastructure.Services.Connections;

public sealed partial class AutoConnect
{
    private AutoConnectState _autoConnectState;

    /// <summary>
    /// What has happened in this session: the app started up, the first subscription message
    /// arrived, and the one auto-connect attempt was made.
    /// </summary>
    [Flags]
    private enum AutoConnectState
    {
        None = 0,
        StartUpped = 1,
        Received = 2,
        AutoConnectAttempted = 4,
    }
}
