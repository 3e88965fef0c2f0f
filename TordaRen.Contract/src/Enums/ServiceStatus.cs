/*
 * Lists four connection states a service can report, from Offline to Reconnecting.
 */
namespace TordaRen.Contract.Enums;

public enum ServiceStatus
{
    Offline,
    Starting,
    Online,
    Reconnecting
}
