using System.Text;
using TordaRen.Rpc.Contract.Common;

namespace TordaRen.Rpc.Contract.Factory;

/// <summary>
/// Connect error is a struct containing all non-null information about the reason for error.
/// </summary>
/// <param name="Error"></param>
/// <param name="ForeignProcessInfo"></param>
/// <param name="Message"></param>
/// <param name="Exception"></param>
public record struct ConnectErrorInfo(ConnectError Error, ProcessLogInfo? ForeignProcessInfo, string Message, Exception? Exception = null)
{
	/// <summary>
	/// IsNone looks only at Error, so any value with ConnectError.None counts as none, whatever its
	/// message.
	/// </summary>
	public static readonly ConnectErrorInfo None = new(ConnectError.None, null, string.Empty, null);

	public readonly bool IsNone => Error == ConnectError.None;

	/// <summary>
	/// Concatenates the error info as string which can be OK for inline logging. Shows details about the parsed foreign process and exception.
	/// </summary>
	/// <returns>A string serving as an end of a log message</returns>
	public readonly string ToTrailString()
	{
		// Shape is Error-FileName(Id)-ExceptionType; each optional part appears only when present.
		var result = new StringBuilder();
		result.Append(Error.ToString());
		if (ForeignProcessInfo is not null)
		{
			result.Append('-');
			result.Append(ForeignProcessInfo.FileName);
			result.Append('(');
			result.Append(ForeignProcessInfo.Id);
			result.Append(')');
		}

		if (Exception is not null)
		{
			result.Append('-');
			result.Append(Exception.GetType().GetReadableName());
		}

		return result.ToString();
	}

	/// <summary>
	/// Concatenates short error string. Shows details only about the parsed foreign process. Does not show <see cref="Exception"/> details.
	/// </summary>
	/// <returns></returns>
	public readonly string ToShortTrailString()
	{
		// Shape is Error@Id, for example "ConnectedSetZero@1234", or just Error without foreign
		// info.
		var result = new StringBuilder();
		result.Append(Error.ToString());
		if (ForeignProcessInfo is not null)
		{
			result.Append('@');
			result.Append(ForeignProcessInfo.Id);
		}
		return result.ToString();
	}
}
