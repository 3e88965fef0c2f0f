/*
 * Pipe exception built from a message alone, with no inner exception and an info entry naming this
 * type.
 */
namespace TordaRen.Rpc.Contract.Pipes;

public sealed class PipeInvalidOperationException : PipeException
{
	public PipeInvalidOperationException(string message) : base(message, null, new Dictionary<string, string>{{"OriginalExceptionType", nameof(PipeInvalidOperationException)}})
	{
	}
}
