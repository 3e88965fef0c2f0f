using TordaRen.Rpc.Contract.Pipes.Shared;

namespace TordaRen.Rpc.Contract.Pipes.ReadWrite;

/// <summary>
/// Length-prefixed JSON encrypted with the key shared with the peer process.
/// </summary>
public interface IPrivateReadWrite : IRead, IWrite;
