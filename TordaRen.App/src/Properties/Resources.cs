using System.Resources;
using WPFLocalizeExtension.Engine;

namespace TordaRen.App.Properties;

/// <summary>
/// The app's texts in Resources.resx, in the culture the UI shows; the same dictionary the XAML's
/// localized texts read.
/// </summary>
public static class Resources
{
    private static readonly ResourceManager Manager = new("TordaRen.App.Properties.Resources", typeof(Resources).Assembly);

    public static string another_vpn_active => Get(nameof(another_vpn_active));

    public static string other_vpn_detected => Get(nameof(other_vpn_detected));

    public static string check_internet_connection => Get(nameof(check_internet_connection));

    public static string no_internet_connection => Get(nameof(no_internet_connection));

    public static string connection_error => Get(nameof(connection_error));

    public static string cities => Get(nameof(cities));

    public static string add_more_details => Get(nameof(add_more_details));

    public static string smart_connection => Get(nameof(smart_connection));

    public static string subscription => Get(nameof(subscription));

    public static string settings => Get(nameof(settings));

    public static string VpnServiceUnavailableErrorMessage => Get(nameof(VpnServiceUnavailableErrorMessage));

    public static string GeneralErrorMessage => Get(nameof(GeneralErrorMessage));

    public static string ConnectionErrorMessage_Timeout => Get(nameof(ConnectionErrorMessage_Timeout));

    public static string ConnectionErrorMessage_ConnectionLimit => Get(nameof(ConnectionErrorMessage_ConnectionLimit));

    public static string ConnectionErrorMessage_Generic => Get(nameof(ConnectionErrorMessage_Generic));

    public static string HttpErrorMessage_SubscriptionRequired => Get(nameof(HttpErrorMessage_SubscriptionRequired));

    public static string HttpErrorMessage_InvalidSession => Get(nameof(HttpErrorMessage_InvalidSession));

    public static string HttpErrorMessage_SessionExpired => Get(nameof(HttpErrorMessage_SessionExpired));

    public static string HttpRequestError_General => Get(nameof(HttpRequestError_General));

    public static string HttpRequestError_NoInternet => Get(nameof(HttpRequestError_NoInternet));

    private static string Get(string key) => Manager.GetString(key, LocalizeDictionary.Instance.Culture) ?? key;
}
