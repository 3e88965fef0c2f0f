/*
 * Immutable message with one crash report on/off flag, set only by the constructor.
 */
namespace TordaRen.ProcessCommunication.ServiceProxy.Settings;

public class ChangeCrashReportRequest
{
    public ChangeCrashReportRequest(bool isOn)
    {
        IsOn = isOn;
    }

    public bool IsOn { get; }
}
