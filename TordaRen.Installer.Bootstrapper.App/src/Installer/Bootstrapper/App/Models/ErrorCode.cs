namespace TordaRen.Installer.Bootstrapper.App.Models;

/// <summary>
/// The engine's status (an HRESULT) a failed or cancelled action ended with.
/// </summary>
public sealed class ErrorCode(int status)
{
    public int Value { get; } = status;

    public override string ToString() => $"0x{Value:X8}";
}
