/*
 * Message with an installer path that callers must set in an initializer and cannot change later.
 */
namespace TordaRen.ProcessCommunication.ServiceProxy.Update;

public sealed class StartUpdateRequest
{
    public required string UpdateInstallerPath { get; init; }
}
