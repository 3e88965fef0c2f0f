namespace TordaRen.Infrastructure.Http;

/// <summary>
/// What every error log entry carries about this device.
/// </summary>
public sealed class ErrorLogMetadata(string deviceId)
{
    public string DeviceId { get; } = deviceId;
}
