/*
 * Pipe operation failure built either from a caught exception or from a bare message.
 */
namespace TordaRen.Rpc.Contract.Pipes;

public sealed class PipeResponseConstructException : PipeOperationException
{
	public PipeResponseConstructException(Exception exception)
		: base(exception)
	{
	}

	/// <summary>
	/// The message is wrapped in a plain Exception so the exception-taking base constructor can be
	/// used.
	/// </summary>
	public PipeResponseConstructException(string message)
		: base(new Exception(message))
	{
	}
}
