/*
 * Pairs a set name with descriptions of the types it supports.
 */
namespace TordaRen.Rpc.Contract.Data;


/// <summary>
/// Record equality compares the TypesSupported array by reference, not by element contents.
/// </summary>
public readonly record struct TypeSetInformation(
    string SetName,
    TypeInformation[] TypesSupported
);
