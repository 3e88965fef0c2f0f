namespace TordaRen.VPN.Contract.Enums
{
    /// <summary>
    /// Connect options.
    /// </summary>
    public enum CallerConnectType
    {
        /// <summary>
        /// Connect to the most suitable server in the available server.
        /// </summary>
        SmartConnect = 0,
        /// <summary>
        /// Connect to a random server from the city server pool.
        /// </summary>
        CityServer,
        /// <summary>
        /// Connect to a random server from the country server pool.
        /// </summary>
        CountryServer,
    }
}
