/*
 * Logs a failed service request. When the service did not answer, it also starts a status refresh.
 */
using System;
using TordaRen.Common.Extensions;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Rpc.Contract.Pipes.Exceptions;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Grpc;

public class ServiceRpcRequestingExceptionHandler(
  ILogger<ServiceRpcRequestingExceptionHandler> logger,
  IServiceHealthChecker healthChecker
)
{
  public void HandleExceptionWithLogging(Exception e, string friendlyFailedActionName)
  {
    // Unresponsive-service and timeout failures log only a warning. The refresh is handed to
    // SafeIgnore rather than awaited here.
    if (e is ServiceUnresponsiveException or TimeoutException)
    {
      logger.LogWarning(e, "Failed to {action}. Service not running (Status: {status}). Refreshing status to start it.", friendlyFailedActionName, healthChecker.LastServiceStatus);

      healthChecker.UpdateServiceStatusAsync().SafeIgnore(logger);
      return;
    }

    // Every other exception is logged as an error together with the last known service status.
    logger.LogError(e, "Failed to {action}. Unexpected exception occured while requesting the service. (Status: {status})", friendlyFailedActionName, healthChecker.LastServiceStatus);
  }
}
