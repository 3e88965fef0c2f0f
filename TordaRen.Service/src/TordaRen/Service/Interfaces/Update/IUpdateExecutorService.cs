/*
 * Contract for starting an update from an installer file path.
 */
namespace TordaRen.Service.Interfaces.Update
{
	public interface IUpdateExecutorService
	{
		void StartUpdate(string updateInstallerPath);
	}
}
