/*
 * Logging, trail formatting and a retry decision for pipe operation exceptions.
 */
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Pipes;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TordaRen.Rpc.Contract.Extensions;

internal static class PipeOperationExceptionExtensions
{
    internal static void Log(this ILogger logger, PipeOperationException exception)
    {
        // The log level comes from the exception itself.
        logger.Log(exception.LogLevel, exception, "Pipe operation failed (IsCancelled: {IsCancelled}, IsPipeBroken: {IsPipeBroken}).", exception.IsCancelled, exception.IsPipeBroken);
    }

    /// <summary>
    /// Each error starts on a new line as "  -&gt; [Type] message". The result therefore begins
    /// with a line break, and it is empty when there are no errors.
    /// </summary>
    public static string AsTrail(this IEnumerable<PipeOperationException> errors)
    {
        var sb = new StringBuilder();

        foreach (var error in errors)
        {
            sb.Append(Environment.NewLine);
            sb.Append("  -> [");
            sb.Append(error.GetType().GetReadableName());
            sb.Append("] ");
            sb.Append(error.Message);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Broken pipes and cancellations are retried whatever their type. Otherwise only read, write
    /// and drain failures are retried, and null never is.
    /// </summary>
    public static bool IsFitForRetry(this PipeOperationException? ex)
    {
        if (ex == null) return false;
        if (ex.IsPipeBroken || ex.IsCancelled) return true;
        return ex is PipeReadException or PipeWriteException or PipeDrainException;
    }
}
