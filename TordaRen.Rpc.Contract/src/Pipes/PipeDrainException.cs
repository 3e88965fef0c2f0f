/*
 * Wraps a caught exception as a pipe operation failure, reusing its message.
 */
namespace TordaRen.Rpc.Contract.Pipes;

public sealed class PipeDrainException : PipeOperationException
{
	public PipeDrainException(Exception exception)
		: base(exception)
	{
	}
}
