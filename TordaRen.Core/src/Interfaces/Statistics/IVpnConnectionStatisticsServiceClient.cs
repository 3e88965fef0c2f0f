/*
 * Asynchronously fetches the time of the last VPN connection.
 */
using TordaRen.ProcessCommunication.ServiceProxy.Connection;

namespace TordaRen.Core.Interfaces.Statistics;

public interface IVpnConnectionStatisticsServiceClient
{
    Task<LastConnectionTimeResponse> GetLastConnectionTime();
}
