/*
 * Bug report request whose fields must all be set at initialization and cannot change afterwards.
 */
namespace TordaRen.Contract.Request.Report;

public sealed class SendReportBugRequest
{
    public required string Email { get; init; }
    public required string Type { get; init; }
    public required string Message { get; init; }
    public required string ErrorMessage { get; init; }
    public required string Country { get; init; }
    public required string InternetProvider { get; init; }
    /// <summary>
    /// Unlike the string fields above, the log is passed as attached file info.
    /// </summary>
    public required AttachedTextFileInfo LogFile { get; init; }
}
