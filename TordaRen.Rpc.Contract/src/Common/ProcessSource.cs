namespace TordaRen.Rpc.Contract.Common;

/// <summary>
/// A process and the full path of its executable, whose signature decides trust.
/// </summary>
public sealed record ProcessSource(int Id, string FileFullPath)
{
    public ProcessLogInfo ToLogInfo() => new(Id, Path.GetFileName(FileFullPath));
}
