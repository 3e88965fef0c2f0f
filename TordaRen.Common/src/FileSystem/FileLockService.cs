/*
 * Holds files open, one stream per path, so other processes can read them but cannot write or
 * delete them until they are unlocked or disposed.
 */
namespace TordaRen.Common.FileSystem;

public sealed class FileLockService : IFileLockService, IDisposable
{
    private readonly Dictionary<string, FileStream> _exclusiveFileStreams = [];

    public void LockFile(string path)
    {
        if (!_exclusiveFileStreams.ContainsKey(path))
        {
            // FileMode.Open throws if the file is missing, and a repeat call for a path already
            // held does nothing.
            _exclusiveFileStreams.Add(path, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
    }

    public void UnlockFile(string path)
    {
        if (_exclusiveFileStreams.TryGetValue(path, out var stream))
        {
            stream.Dispose();
            _exclusiveFileStreams.Remove(path);
        }
    }

    public void Dispose()
    {
        foreach (var stream in _exclusiveFileStreams.Values)
        {
            stream.Dispose();
        }
        _exclusiveFileStreams.Clear();
    }
}
