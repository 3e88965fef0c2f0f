using TordaRen.ProcessCommunication.Contract.Pipes;

namespace TordaRen.ProcessCommunication.Contract.Discovery.PipeLookup;

public sealed class PipeLookup : IPipeLookup
{
    private readonly PipePublicName[] m_pipeNamesObserved;

    public PipeLookup(PipePublicName[] pipeNamesObserved)
    {
        m_pipeNamesObserved = pipeNamesObserved;
    }

    public PipePublicName[] GetPipeNamesObserved() => m_pipeNamesObserved;
}
