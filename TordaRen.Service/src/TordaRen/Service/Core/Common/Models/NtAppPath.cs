namespace TordaRen.Service.Core.Common.Models;

public readonly record struct NtAppPath : IEquatable<NtAppPath>
{
    private readonly string _ntPath;
    private readonly string _win32Path;

    public string NtPath => _ntPath;

    public string Win32Path => _win32Path;

    private NtAppPath(string ntPath, string win32Path)
    {
        _ntPath = ntPath;
        _win32Path = win32Path;
    }

    public static bool TryCreate(ReadOnlySpan<char> input, out NtAppPath appPath)
    {
        // Rejects "\Device\..." input, whose Win32 form is empty, so every created value has both
        // paths.
        if (NtPathResolver.TryToNtPath(input, out var ntPath, out var win32Path) && !string.IsNullOrEmpty(win32Path))
        {
            appPath = new NtAppPath(ntPath, win32Path);
            return true;
        }

        // A default value holds null paths and must not be used when false is returned.
        appPath = default;
        return false;
    }
}
