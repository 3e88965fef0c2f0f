using TordaRen.ProcessCommunication.Contract.Pipes;

namespace TordaRen.ProcessCommunication.Contract.Common;

public static class IpcResponseExtensions
{
    /// <summary>
    /// Checks the held response against other with ==, through IsFit.
    /// </summary>
    public static bool Is<T>(this Contract.Pipes.Result<IpcResponse, T> result, IpcResponse other)
        => result.IsFit(r => r == other);
}
