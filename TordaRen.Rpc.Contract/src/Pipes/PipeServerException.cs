using System.Text;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Extensions;

namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// <para>Used between named-pipe server and client.</para>
/// <para>Represents an occurrence of the command execution error on foreign (server) side.</para>
/// <para>Usage: client creates <see cref="PipeServerException"/>, attaches any extra <see cref="ProcessLogInfo"/> and throws it at it's own side of named-pipe connection.</para>
/// </summary>
internal sealed class PipeServerException : PipeException
{
	/// <summary>
	/// Creates the exception and attaches the foreign stack trace to it.
	/// </summary>
	/// <param name="message">The exception message from foreign process</param>
	/// <param name="serverStackTrace">The stack trace of failed foreign process - server</param>
	/// <param name="info">Exception information that can be used for producing equal exceptions at client side</param>
	public PipeServerException(string message, string serverStackTrace, IReadOnlyDictionary<string,string> info)
		: base(message, null, info)
	{
		// The text ends with "Exception rethrown at:" so the local frames printed after it read as
		// the client-side rethrow. The server trace comes first.
		this.SetRemoteStackTracesString(new StringBuilder()
			.AppendLine()
			.Append("Server stack trace: ").AppendLine()
			.Append(serverStackTrace).AppendLine()
			
			.Append("Exception rethrown at:").AppendLine()
			.ToString()
		);
	}
}
