/*
 * Registers a pipeline handler as a transient IHttpProcessorHandler, so it joins the resolved
 * handler collection in registration order.
 */
using Microsoft.Extensions.DependencyInjection;
using TordaRen.Infrastructure.Http.PipeLine;

namespace TordaRen.Infrastructure.Http.Extensions;

internal static class HttpModuleExtensions
{
    public static IServiceCollection AddHandler<T>(this IServiceCollection services)
        where T : class, IHttpProcessorHandler
    {
        return services.AddTransient<IHttpProcessorHandler, T>();
    }
}
