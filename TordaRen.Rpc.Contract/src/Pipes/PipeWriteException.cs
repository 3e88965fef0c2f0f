/*
 * Wraps a caught exception as a pipe operation failure, reusing its message.
 */
namespace TordaRen.Rpc.Contract.Pipes;

public sealed class PipeWriteException : PipeOperationException
{
	public PipeWriteException(Exception exception)
		: base(exception)
	{
	}
}
