/*
 * Pairs the update-check address with how often to run the check.
 */
namespace TordaRen.Contract.Entities.Configuration;

public sealed class UpdateOptions
{
    public required string UpdateCheckUrl { get; init; }
    public required TimeSpan UpdateCheckInterval { get; init; }
}
