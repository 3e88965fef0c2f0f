/*
 * Data for a connection request; every field must be set in the object initializer and cannot
 * change afterwards.
 */
namespace TordaRen.VPN.Contract.Requests
{ 
    public class VpnConnectionRequest
    {
        public required string EntryName { get; init; }
        public required string UserName { get; init; }
        public required string Password { get; init; }
        public required string DomainAddress { get; init; }
        public required string ServerIp { get; init; }
    }
}
