/*
 * Message naming a service to stop; ServiceName stays settable after the constructor assigns it.
 */
namespace TordaRen.ProcessCommunication.ServiceProxy.Settings;

public class StopServiceRequest
{
    public StopServiceRequest(string serviceName)
    {
        ServiceName = serviceName;
    }
    public string ServiceName { get; set; }
}
