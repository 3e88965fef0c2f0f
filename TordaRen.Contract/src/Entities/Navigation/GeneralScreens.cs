/*
 * Ten screens numbered 0–9 in declaration order, so Map is the default value.
 */
namespace TordaRen.Contract.Entities.Navigation;

public enum GeneralScreens
{
    Map,
    Statistics,
    ProfileOverview,
    ContactUs,
    ReferAFriend,
    GeneralSettings,
    AutoConnectSettings,
    SplitTunnelingSettings,
    AppearanceSettings,
    LanguageSettings
}
