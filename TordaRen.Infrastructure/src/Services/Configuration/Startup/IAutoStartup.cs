/*
 * Declares one operation that turns automatic startup on or off.
 */
namespace TordaRen.Infrastructure.Services.Configuration.Startup;

public interface IAutoStartup
{
  void SetAutoStartup(bool enable);
}
