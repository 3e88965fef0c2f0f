/*
 * Holds the application's required configuration sections (HTTP options, external URLs, update
 * options and Sentry initialization options), each set once through init accessors.
 */
using TordaRen.Contract.Entities.Configuration;
using TordaRen.Core.Diagnostics;
using TordaRen.Core.Interfaces.Configuration;

namespace TordaRen.Infrastructure.Services.Configuration;

public sealed class AppConfiguration : IAppConfiguration
{
    public required HttpOptions HttpOptions { get; init; }

    public required ExternalUrls ExternalUrls { get; init; }

    public required UpdateOptions UpdateOptions { get; init; }

    public required SentryInitializationOptions Sentry { get; init; }
}
