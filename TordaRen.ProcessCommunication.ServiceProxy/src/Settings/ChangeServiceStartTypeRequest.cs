namespace TordaRen.ProcessCommunication.ServiceProxy.Settings;

public sealed class ChangeServiceStartTypeRequest
{
    /// <summary>
    /// Automatic start when autoStart is true, manual start otherwise.
    /// </summary>
    public ChangeServiceStartTypeRequest(string serviceName, bool autoStart)
    {
        ServiceName = serviceName;
        AutoStart = autoStart;
    }

    public string ServiceName { get; }
    public bool AutoStart { get; }
}
