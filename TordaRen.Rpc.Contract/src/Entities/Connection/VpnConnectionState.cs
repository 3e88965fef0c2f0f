using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Rpc.Contract.Entities.Connection;

public sealed record VpnConnectionState(string? CityCode, VpnConnectionStatus ConnectionStatus);
