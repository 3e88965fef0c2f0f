using TordaRen.Rpc.Contract.Pipes.Shared;

namespace TordaRen.Rpc.Contract.Pipes.ReadWrite;

/// <summary>
/// Plain length-prefixed JSON, for the handshake on public pipes.
/// </summary>
public interface IPublicReadWrite : IRead, IWrite;
