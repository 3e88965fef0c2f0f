/*
 * Adds a "Connection: close" header when the request data asks for its connection to be closed.
 */
using TordaRen.Infrastructure.Http.Models.Request;

namespace TordaRen.Infrastructure.Http.PipeLine.Headers;

internal class ConnectionCloseHeaderSetter : IRequestHeaderSetter
{
    public void Process(HttpRequestData data)
    {
        if (data.CloseConnection)
            data.Headers["Connection"] = "close";
    }
}
