/*
 * Ok is zero, so default values report success, not failure.
 */
namespace TordaRen.Contract.Enums;

public enum TokenRefreshStatus
{
    Ok,
    Expired,
    Error,
}
