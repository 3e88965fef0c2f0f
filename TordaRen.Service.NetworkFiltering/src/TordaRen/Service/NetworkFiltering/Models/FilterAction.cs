/*
 * These values go unchanged into the WFP action type in CreateFilter.
 */
namespace TordaRen.Service.NetworkFiltering.Models;

enum FilterAction : uint
{
    Block = 4097,
    Permit = 4098,
    CalloutTerminating = 20483,
}
