/*
 * Base for request bodies that each produce their own HttpContent.
 */
using System.Net.Http;

namespace TordaRen.Infrastructure.Http.Models.Request.Body;

internal abstract class HttpRequestBody
{
    public abstract HttpContent ToHttpContent();
}
