/*
 * Base for pipe failures that wrap a caught exception and turn the cancelled and broken flags into
 * a log level.
 */
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.Pipes;

public abstract partial class PipeOperationException : PipeException
{
	public PipeOperationException(Exception exception)
		: this(exception.Message, exception)
	{
	}

	public bool IsPipeBroken { get; }
	public bool IsCancelled { get; }

	internal LogLevel LogLevel
	{
		get
		{
			// Cancellation is checked first, so a cancelled broken pipe still logs at Trace.
			if (IsCancelled)
				return LogLevel.Trace;
			return IsPipeBroken ? LogLevel.Warning : LogLevel.Error;
		}
	}
}
