using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Factory;

public interface ICreateServerStream
{
    PipeServerStream CreatePrivate(string name);
    PipeServerStream CreatePublic(string name);
}
