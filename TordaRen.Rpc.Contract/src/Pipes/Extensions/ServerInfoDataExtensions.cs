/*
 * Answers whether a server's advertised info lists a given type under one of four named sets:
 * "call", "command", "query" or "event". Each public check passes its set name to one private
 * helper, which fetches that set and tests membership with Exists.
 */
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;

namespace TordaRen.Rpc.Contract.Pipes.Extensions;

public static class ServerInfoDataExtensions
{
    private static bool ContainsTypeInSetName(this ServerInfoData info, string setName, TypeInformation typeInformation)
        => info.GetTypesOfSetName(setName).Exists(typeInformation);

    /// <summary>
    /// Servable types are looked up in the "call" set.
    /// </summary>
    public static bool ContainsServableType(this ServerInfoData info, TypeInformation typeInformation)
        => info.ContainsTypeInSetName("call", typeInformation);

    public static bool ContainsCommandType(this ServerInfoData info, TypeInformation typeInformation)
        => info.ContainsTypeInSetName("command", typeInformation);

    public static bool ContainsQueryableType(this ServerInfoData info, TypeInformation typeInformation)
        => info.ContainsTypeInSetName("query", typeInformation);

    public static bool ContainsEventType(this ServerInfoData info, TypeInformation typeInformation)
        => info.ContainsTypeInSetName("event", typeInformation);
}
