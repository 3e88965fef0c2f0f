namespace TordaRen.ProcessCommunication.ServiceProxy.ServiceChannelStatus;

/// <summary>
/// Asks the service whether it is ready; answered with a bool.
/// </summary>
public sealed class IsServiceReadyRequest : IQueryRequest<bool>
{
}
