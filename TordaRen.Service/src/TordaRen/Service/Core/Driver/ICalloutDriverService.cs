namespace TordaRen.Service.Core.Driver;

public interface ICalloutDriverService
{
    /// <summary>
    /// Called to make sure the driver is installed and running before it is used.
    /// </summary>
    void EnsureWorking();
}
