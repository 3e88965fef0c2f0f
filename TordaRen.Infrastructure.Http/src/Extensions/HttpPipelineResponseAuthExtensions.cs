/*
 * Treats both 401 and 403 as unauthorized; every other status, including other 4xx codes, returns
 * false.
 */
using TordaRen.Infrastructure.Http.Models.Response;
using System.Net;

namespace TordaRen.Infrastructure.Http.Extensions;

internal static class HttpPipelineResponseAuthExtensions
{
    public static bool IsUnauthorized(this HttpPipelineResponse response)
    {
        return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
    }
}
