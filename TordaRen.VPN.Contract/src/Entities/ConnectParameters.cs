/*
 * Describes how a caller wants to connect. The parameterless constructor selects SmartConnect with
 * no codes, while the two-argument constructor stores the code as either a city code or a country
 * code, depending on the connect type.
 */
using TordaRen.VPN.Contract.Enums;

namespace TordaRen.VPN.Contract.Entities
{
    public sealed class ConnectParameters
    {
        public string? CityCode { get; }
        public string? CountryCode { get; }
        public CallerConnectType CallerConnectType { get; }

        public ConnectParameters()
        {
            CallerConnectType = CallerConnectType.SmartConnect;
        }

        public ConnectParameters(CallerConnectType connectionType, string code)
        {
            // Exactly one of CityCode or CountryCode receives the code, and the other stays null.
            switch (connectionType)
            {
                case CallerConnectType.CityServer:
                    CityCode = code;
                    break;
                case CallerConnectType.CountryServer:
                    CountryCode = code;
                    break;
                default:
                    // SmartConnect is rejected here because it carries no code.
                    throw new ArgumentException("Only CityServer or CountryServer are valid connectionType values for this constructor", nameof(connectionType));
            }
            CallerConnectType = connectionType;
        }
    }
}
