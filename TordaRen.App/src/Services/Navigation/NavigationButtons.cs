/*
 * Sections reachable from navigation: map, statistics, profile and settings.
 */
namespace TordaRen.App.Services.Navigation;

public enum NavigationButtons
{
    Map,

    Statistics,

    Profile,

    Settings,
}
