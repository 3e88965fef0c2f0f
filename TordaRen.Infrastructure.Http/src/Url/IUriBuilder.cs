using TordaRen.Infrastructure.Http.Models.Request;

namespace TordaRen.Infrastructure.Http.Url;

internal interface IUriBuilder
{
    Uri Build(HttpRequestCommand request);
}
