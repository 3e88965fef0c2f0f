/*
 * Starts an update from an installer path, given the SHA-512 value the installer is expected to
 * have.
 */
namespace TordaRen.Service.Features.Update;

public interface IUpdateExecutorService
{
    void StartUpdate(string updateInstallerPath, string expectedSha512);
}
