namespace TordaRen.Contract;

/// <summary>
/// Marks a request that comes from outside the app, such as a link opened from an e-mail.
/// </summary>
public interface IExternalRequest
{
}
