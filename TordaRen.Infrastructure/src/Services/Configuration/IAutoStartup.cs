/*
 * Contract for switching launch at system startup on or off.
 */
namespace TordaRen.Infrastructure.Services.Configuration;

public interface IAutoStartup
{
    void SetAutoStartup(bool enable);
}
