/*
 * Pipe operation failure built either from a caught exception or from a bare message.
 */
namespace TordaRen.Rpc.Contract.Pipes;

public sealed class PipeReadException : PipeOperationException
{
	public PipeReadException(string message)
		: base(new Exception(message))
	{
	}

	public PipeReadException(Exception exception)
		: base(exception)
	{
	}
}
