using TordaRen.Rpc.Contract.Common;

namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// A wrapper around specific low-level exception, concerning parts of named-pipe communication.
/// </summary>
/// <param name="message"></param>
/// <param name="exception"></param>
/// <param name="info"></param>
public abstract class PipeException(string message, Exception? exception, IReadOnlyDictionary<string,string> info) : Exception(message, exception)
{
	/// <summary>
	/// Additional information about the other process - involved in the IPC error
	/// </summary>
	public ProcessLogInfo? ForeignInfo { get; private set; }

	/// <summary>
	/// Attaches new <see cref="ForeignInfo"/> which was not present at the time of the error instantiation
	/// </summary>
	/// <param name="info"></param>
	/// <returns></returns>
	internal PipeException WithForeignInfo(ProcessLogInfo info)
	{
		// Mutates and returns this same instance so it can be chained where thrown. A later call
		// replaces earlier info.
		ForeignInfo = info;
		return this;
	}

	/// <summary>
	/// Info is captured from the primary constructor and cannot be replaced afterwards.
	/// </summary>
	public IReadOnlyDictionary<string, string> Info { get; } = info;
}
