namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об обновлении ссылки на реферальную программу
/// </summary>
public sealed class ReferralLinkUpdatedMessage
{
    /// <summary>
    /// Holds the link exactly as the sender passed it, without validation.
    /// </summary>
    public ReferralLinkUpdatedMessage(string link)
    {
        Link = link;
    }

    public string Link { get; }
}
