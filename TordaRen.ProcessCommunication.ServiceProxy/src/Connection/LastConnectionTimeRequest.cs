/*
 * Empty query whose type alone links it to LastConnectionTimeResponse as its reply.
 */
namespace TordaRen.ProcessCommunication.ServiceProxy.Connection;

public class LastConnectionTimeRequest : IQueryRequest<LastConnectionTimeResponse>
{
    public LastConnectionTimeRequest() { }
}
