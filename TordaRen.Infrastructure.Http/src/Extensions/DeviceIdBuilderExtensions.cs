using System.Security.Cryptography;
using System.Text;
using DeviceId;
using DeviceId.Components;

namespace TordaRen.Infrastructure.Http.Extensions;

/// <summary>
/// Device id components that tie the id to this application and the folder it runs from.
/// </summary>
internal static class DeviceIdBuilderExtensions
{
    public static DeviceIdBuilder AddApplicationName(this DeviceIdBuilder builder, string applicationName)
        => builder.AddComponent("ApplicationName", new DeviceIdComponent(applicationName));

    public static DeviceIdBuilder AddApplicationDirectory(this DeviceIdBuilder builder)
        => builder.AddComponent("ApplicationDirectory", new DeviceIdComponent(AppContext.BaseDirectory));

    public static DeviceIdBuilder AddDirectoryPathHash(this DeviceIdBuilder builder)
        => builder.AddComponent("DirectoryPathHash", new DeviceIdComponent(
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppContext.BaseDirectory.ToUpperInvariant())))));
}
