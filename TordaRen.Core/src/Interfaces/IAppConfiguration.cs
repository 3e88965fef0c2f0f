/*
 * Exposes read-only configuration groups for HTTP, updates, external URLs and Sentry
 * initialization, plus a secret key.
 */
using TordaRen.Contract.Entities.Configuration;
using TordaRen.Core.Diagnostics;

namespace TordaRen.Core.Interfaces;

public interface IAppConfiguration
{
    HttpOptions HttpOptions { get; }
    ExternalUrls ExternalUrls { get; }
    UpdateOptions UpdateOptions { get; }
    string SecretKey { get; }
    SentryInitializationOptions Sentry { get; }
}
