/*
 * Read-only configuration sections for HTTP, external URLs, updates and Sentry initialization,
 * exposed only as getters.
 */
using TordaRen.Common;
using TordaRen.Contract.Entities.Configuration;
using TordaRen.Core.Diagnostics;

namespace TordaRen.Core.Interfaces.Configuration;

public interface IAppConfiguration
{
    HttpOptions HttpOptions { get; }
    ExternalUrls ExternalUrls { get; }
    UpdateOptions UpdateOptions { get; }
    SentryInitializationOptions Sentry { get; }
}
