/*
 * A contract for locking and unlocking a file by its path.
 */
namespace TordaRen.Common.FileSystem;

public interface IFileLockService
{
    void LockFile(string path);
    void UnlockFile(string path);
}
