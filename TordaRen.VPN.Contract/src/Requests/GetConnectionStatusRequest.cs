/*
 * Query request without parameters whose answer is a ConnectionStatusResponse.
 */
using TordaRen.ProcessCommunication.ServiceProxy;
using TordaRen.VPN.Contract.Response;

namespace TordaRen.VPN.Contract.Requests
{
    public class GetConnectionStatusRequest: IQueryRequest<ConnectionStatusResponse>
    {
    }
}
