namespace TordaRen.Contract.Entities.User;

public enum PurchaseChannel
{
    /// <summary>
    /// Values are implicit from zero. Append new channels to keep existing numbers.
    /// </summary>
    Web,
    GooglePlay,
    ApplePay,
    /// <summary>
    /// A channel this client does not know.
    /// </summary>
    None,
}
