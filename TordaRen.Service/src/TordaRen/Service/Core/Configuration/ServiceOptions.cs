using TordaRen.Core.Diagnostics;

namespace TordaRen.Service.Core.Configuration;

/// <summary>
/// Options handed to the service at startup; Sentry must be set at construction because it is
/// required.
/// </summary>
public sealed class ServiceOptions
{
    public required SentryInitializationOptions Sentry { get; init; }
}
