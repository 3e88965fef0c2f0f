/*
 * Lists the four startup commands; None, as value zero, is the default.
 */
namespace TordaRen.Infrastructure.Constants;

public enum StartupCommand
{
  None,
  ShowSettings,
  ShowSubscription,
  Connect,
}
