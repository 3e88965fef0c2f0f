using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Factory;

public interface ICreateClientStream
{
    PipeClientStream Create(string name);
}
