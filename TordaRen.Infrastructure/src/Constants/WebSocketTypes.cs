/*
 * Holds the string values that identify web socket message types.
 */
namespace TordaRen.Infrastructure.Constants;

public class WebSocketTypes
{
  public const string Token = "token";
  public const string TokenExpired = "access_token_expired";
  public const string SubscriptionExpired = "subscription_expired";
  public const string SubscriptionPayment = "subscription_payment";
  public const string Logout = "logout";
  public const string ChangeAccountSettings = "change_account_settings";
  /// <summary>
  /// Code matches on the string value, which differs from the constant's name.
  /// </summary>
  public const string DCUpdated = "maintenance_activated";
}
