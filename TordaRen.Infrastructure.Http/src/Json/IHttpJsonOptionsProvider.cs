using System.Text.Json;

namespace TordaRen.Infrastructure.Http.Json;

internal interface IHttpJsonOptionsProvider
{
    JsonSerializerOptions Options { get; }
}
