/*
 * Wraps a pipe name string, converting to and from string implicitly.
 */
namespace TordaRen.Rpc.Contract.Factory.Data;

public record struct PipeMirrorName(string Name)
{
    public static implicit operator PipeMirrorName(string value) => new(value);
    public static implicit operator string(PipeMirrorName value) => value.Name;
}
