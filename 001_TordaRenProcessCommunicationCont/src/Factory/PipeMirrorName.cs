namespace TordaRen.Rpc.Contract.Factory;

/// <summary>
/// Wraps the mirror pipe name read from the server. Converts to and from string implicitly.
/// </summary>
internal record struct PipeMirrorName(string Name)
{
    public static implicit operator PipeMirrorName(string value) => new(value);
    public static implicit operator string(PipeMirrorName value) => value.Name;
}
