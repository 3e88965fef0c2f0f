/*
 * Holds the options the service starts with: a secret key and Sentry settings.
 */
using TordaRen.Core.Diagnostics;

namespace TordaRen.Service.Options;

public sealed class ServiceOptions
{
    public required string SecretKey { get; init; }
    public required SentryInitializationOptions Sentry { get; init; }
}
