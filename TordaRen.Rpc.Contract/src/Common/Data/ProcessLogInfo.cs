namespace TordaRen.Rpc.Contract.Common.Data;

/// <summary>
/// What the logs say about the process on the other end of a pipe: its id and executable name.
/// </summary>
public sealed record ProcessLogInfo(int Id, string FileName);
