/*
 * A value-type record pairing a pipe name with a process id, compared field by field.
 */
namespace TordaRen.Rpc.Contract.Factory;

internal record struct PipePartition(string Name, int ProcessId);
