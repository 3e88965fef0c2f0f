/*
 * Wraps any object unchanged as the value of a JSON body.
 */
namespace TordaRen.Infrastructure.Http.Models.Request.Body;


public class JsonHttpRequestBody(object value)
{
    public object Value { get; } = value;
}
