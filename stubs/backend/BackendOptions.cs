// Stand-in for the backend web API: its settings (section "Backend" of appsettings.json).
namespace TordaRen.Backend.Stub;

public sealed class BackendOptions
{
    public string Host { get; set; } = "127.0.0.1";
    public int[] HttpsPorts { get; set; } = [];
    public int HttpPort { get; set; } = 5080;
    public string[] UnavailableGateways { get; set; } = [];
    public string PortalBaseUrl { get; set; } = string.Empty;
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public UserOptions[] Users { get; set; } = [];
    public TunnelOptions Tunnel { get; set; } = new();
    public CityOptions[] Cities { get; set; } = [];
    public UpdateOptions Update { get; set; } = new();

    public sealed class UserOptions
    {
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool IsTest { get; set; }
    }

    public sealed class TunnelOptions
    {
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public ServerOptions[] Servers { get; set; } = [];
    }

    public sealed class ServerOptions
    {
        public string Ip { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
    }

    public sealed class CityOptions
    {
        public string Country { get; set; } = string.Empty;
        public string CountryCode { get; set; } = string.Empty;
        public string Alpha2 { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public double Lat { get; set; }
        public double Lon { get; set; }
    }

    public sealed class UpdateOptions
    {
        public string Channel { get; set; } = "Stable";
        public string Version { get; set; } = string.Empty;
        public string MinSupportedVersion { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }
}
