namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// Command sent to an older server still holding the pipe name, asking it to stop serving.
/// </summary>
public sealed class StopPipes;
