/*
 * Lists reportable problem kinds, each with two separate strings: a Display name for showing, and
 * an EnumMember value for serializers that honour it, such as DataContract serialization.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace TordaRen.Contract.Request.Enums;

public enum IssueType
{
    /// <summary>
    /// The two strings differ, so CanNotConnect serializes as "cant_connect" while its Display name
    /// is "cannot_connect_to_vpn".
    /// </summary>
    [Display(Name = "cannot_connect_to_vpn")]
    [EnumMember(Value = "cant_connect")]
    CanNotConnect,
    
    [Display(Name = "vpn_keeps_disconnecting")]
    [EnumMember(Value = "unstable_vpn")]
    UnstableConnection,
    
    [Display(Name = "slow_vpn_speed")]
    [EnumMember(Value = "slow_vpn")]
    SlowVpnConnection,
    
    [Display(Name = "report_problem_website_app")]
    [EnumMember(Value = "website_app")]
    WebsiteOrAppDoesNotWorkWithWpn,
    
    [Display(Name = "login_or_authentication_problem")]
    [EnumMember(Value = "cant_login")]
    LoginOrAuthenticationProblem,
    
    [Display(Name = "tordaren_app_not_working")]
    [EnumMember(Value = "app_not_working")]
    AppNotWorking,
    
    [Display(Name = "setup_or_configuration_issue")]
    [EnumMember(Value = "setup_config")]
    SetupOrConfigurationIssue,
    
    /// <summary>
    /// Other is the last member, with value 7.
    /// </summary>
    [Display(Name = "other_problem")]
    [EnumMember(Value = "other_tech")]
    Other
}
