/*
 * Exception signalling that the background service is not running; it derives from
 * OperationCanceledException.
 */
namespace TordaRen.Core.Interfaces.Resiliency;

public sealed class ServiceUnavailableException(
    string message = "The background service is not running."
) : OperationCanceledException(message);
