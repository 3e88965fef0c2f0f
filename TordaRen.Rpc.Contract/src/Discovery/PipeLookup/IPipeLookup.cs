using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Discovery.PipeLookup;

public interface IPipeLookup
{
    PipePublicName[] GetPipeNamesObserved();
}
