/*
 * Builds a local named-pipe path from a base name and checks whether that pipe exists.
 */
using TordaRen.Rpc.Contract.PInvoke;

namespace TordaRen.Rpc.Contract.Pipes;

public readonly record struct PipePublicName(string baseName) : IEquatable<PipePublicName>
{
    /// <summary>
    /// Backslashes become '*' so the name stays one segment under the pipe root.
    /// </summary>
    private readonly string _fullPipeName = "\\\\.\\pipe\\" + baseName.Replace("\\", "*");

    public string BaseName { get; } = baseName;

    public bool IsAvailable()
    {
        try
        {
            using var findHandle = SafeNativeMethods.FindFirstFile(_fullPipeName, out _);
            return !findHandle.IsInvalid;
        }
        catch
        {
            // Any exception counts as unavailable.
            return false;
        }
    }
}
