using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;

namespace TordaRen.Rpc.Contract.Server;

/// <summary>
/// A record to store useful information about the running server instance
/// </summary>
/// <param name="TypesAll"></param>
public sealed record ServerInfoData(TypeSetInformation[] TypesAll)
{
    /// <summary>
    /// Get <see cref="TypeInformation"/> of <see cref="TypeSetInformation.SetName"/> equal to <paramref name="requestName"/>
    /// </summary>
    /// <param name="requestName"></param>
    /// <returns></returns>
    internal TypeInformation[] GetTypesOfSetName(string requestName)
    {
        // Set names are compared with ordinal, case-sensitive equality. An unknown name yields an
        // empty array, never null.
        TypeSetInformation? found = TypesAll.Find(it => it.SetName == requestName);
        if (found is null)
            return [];

        return found.Value.TypesSupported;
    }
}
