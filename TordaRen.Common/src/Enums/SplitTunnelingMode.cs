/*
 * Two split tunneling modes with display keys; the explicit values 0 and 999 keep each number
 * fixed regardless of member order.
 */
using System.ComponentModel.DataAnnotations;

namespace TordaRen.Common.Enums;

public enum SplitTunnelingMode
{
    [Display(Name = "SplitTunnelingMode_ExcludeSelectedApps")]
    ExcludeSelectedApps = 0,

    [Display(Name = "SplitTunnelingMode_IncludeSelectedApps")]
    IncludeSelectedApps = 999,
}
