/*
 * Stopped is zero and the default; Unknown is four, not the default.
 */
namespace TordaRen.Contract.Enums;

public enum ServiceStatus
{
    Stopped,
    Waiting,
    Running,
    AllChannelsReady,
    Unknown,
}
