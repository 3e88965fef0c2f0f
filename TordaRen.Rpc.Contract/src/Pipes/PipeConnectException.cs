using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Factory;

namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// The connection was performed, but foreign host has denied the connection for some right reasons.
/// </summary>
/// <param name="exception"></param>
public sealed class PipeConnectException: PipeOperationException
{
	/// <inheritdoc />
	public PipeConnectException(Exception exception)
		: base(exception)
	{
	}
}

/// <summary>
/// The connection was attempted from caller's side but host has not received the connection at all.
/// </summary>
public sealed class PipeConnectRefusedException : PipeException
{
	/// <inheritdoc />
	public PipeConnectRefusedException(PipePublicName name, ConnectErrorInfo[] errors)
		: base(
			$"Pipe '{name.BaseName}' could not be connected to. Attempts: {errors.ToConnectErrorShortTrailString()}.", null,
			new Dictionary<string, string> { { "OriginalExceptionType", nameof(PipeConnectRefusedException) } })
	{
		// Keeps each attempt's full error info alongside the condensed message text.
		Name = name;
		Errors = errors;
	}

	/// <summary>
	/// Pipe public name that was used to connect
	/// </summary>
	public PipePublicName Name { get; }

	/// <summary>
	/// Complete error info about reason for the operation failure + any extra information
	/// </summary>
	public ConnectErrorInfo[] Errors { get; }
}
