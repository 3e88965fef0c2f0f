using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Rpc.Contract.Entities.Connection;

public sealed record ConnectionErrorOccurred(VpnError Error, string? LastConnectionCityCode, string? InnerError);
