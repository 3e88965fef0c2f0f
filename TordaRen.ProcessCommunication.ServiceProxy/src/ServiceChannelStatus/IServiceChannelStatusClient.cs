/*
 * Asynchronous contract with two yes/no checks on the service channel: readiness and restart need.
 */
using System.Threading.Tasks;
namespace TordaRen.ProcessCommunication.ServiceProxy.ServiceChannelStatus;

public interface IServiceChannelStatusClient
{
    public Task<bool> IsServiceReady();
    public Task<bool> IsRestartNeeded();
}
