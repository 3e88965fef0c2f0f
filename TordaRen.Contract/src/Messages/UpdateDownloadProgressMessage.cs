/*
 * Immutable download progress snapshot. TotalBytes may be null, so subscribers cannot always
 * derive a percentage from BytesReceived.
 */
namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение о прогрессе загрузки обновления.
/// </summary>
public sealed class UpdateDownloadProgressMessage
{
    public UpdateDownloadProgressMessage(long bytesReceived, long? totalBytes)
    {
        BytesReceived = bytesReceived;
        TotalBytes = totalBytes;
    }

    public long BytesReceived { get; }
    public long? TotalBytes { get; }
}
