/*
 * The numbers match FWP_MATCH_TYPE, so CreateFilter casts them directly.
 */
namespace TordaRen.Service.NetworkFiltering.Models;

enum MatchType
{
    Equal = 0,
    AllFlagsSet = 6,
}
