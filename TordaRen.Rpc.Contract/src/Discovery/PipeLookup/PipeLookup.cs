/*
 * Holds a fixed array of public pipe names to observe and returns that same array instance on each
 * call.
 */
using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Discovery.PipeLookup;

public sealed class PipeLookup : IPipeLookup
{
    private readonly PipePublicName[] m_pipeNamesObserved;

    public PipeLookup(PipePublicName[] pipeNamesObserved)
    {
        m_pipeNamesObserved = pipeNamesObserved;
    }

    public PipePublicName[] GetPipeNamesObserved() => m_pipeNamesObserved;
}
