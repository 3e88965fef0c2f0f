/*
 * Six changelog categories; each member's Display name is a separate string ending in "__windows",
 * and values number 0–5 in declaration order.
 */
using System.ComponentModel.DataAnnotations;

namespace TordaRen.Contract.Entities.Update;

public enum ChangelogCategory
{
    [Display(Name = "added__windows")] 
    Added,

    [Display(Name = "changed__windows")] 
    Changed,

    [Display(Name = "deprecated__windows")] 
    Deprecated,

    [Display(Name = "removed__windows")] 
    Removed,

    [Display(Name = "fixed__windows")] 
    Fixed,

    [Display(Name = "security__windows")] 
    Security
}
