/*
 * Tells whether a result holds exactly the given IpcResponse, by passing an equality test to
 * IsFit.
 */
using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Common;

public static class IpcResponseExtensions
{
    public static bool Is<T>(this Contract.Pipes.Result<IpcResponse, T> result, IpcResponse other)
        => result.IsFit(r => r == other);
}
