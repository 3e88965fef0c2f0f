/*
 * Maps each general screen to the pair of view model types shown together (one for the workspace,
 * one for the side bar) and to the navigation section button it belongs to. It also maps each
 * section back to the screen it opens first. Both tables are built once in static initialisers and
 * never change afterwards, so lookups need no locking. Callers go from a screen to its view models
 * and section, and from a chosen section to its root screen.
 */
namespace TordaRen.App.Services.Navigation;

using System.Collections.Generic;using System.Collections.Frozen;using System;
using TordaRen.App.ViewModels;
using TordaRen.App.ViewModels.Map;
using TordaRen.App.ViewModels.Resiliency;
using TordaRen.App.ViewModels.Settings;
using TordaRen.App.ViewModels.Settings.AutoConnect;
using TordaRen.App.ViewModels.Settings.ContactUs;
using TordaRen.App.ViewModels.Settings.Profile;
using TordaRen.App.ViewModels.Settings.SplitTunnel;
using TordaRen.App.ViewModels.Statistic;
using TordaRen.Contract.Entities.Navigation;

/// <summary>
/// Provides helper methods to determine navigation states and sections for general screens.
/// </summary>
public static class GeneralNavigationStateHelper
{
    /// <summary>
    /// Immutable type containing the view model types for a navigation state.
    /// </summary>
    public sealed class NavigationState
    {
        /// <summary>
        /// Stores the two view model types without checking them, so a null type passed here is
        /// kept as is.
        /// </summary>
        public NavigationState(Type workspaceScreenViewModelType, Type sideBardScreenViewModelType)
        {
            WorkspaceScreenViewModelType = workspaceScreenViewModelType;
            SideBarScreenViewModelType = sideBardScreenViewModelType;
        }

        public Type WorkspaceScreenViewModelType { get; }

        public Type SideBarScreenViewModelType { get; }
    }

    /// <summary>
    /// Lookup table mapping application screen identifiers to navigation states.
    /// Uses FrozenDictionary for optimal read performance.
    /// </summary>
    private static readonly FrozenDictionary<GeneralScreens, (NavigationState State, NavigationButtons Section)> _states =
        new Dictionary<GeneralScreens, (NavigationState, NavigationButtons)>
        {
            // Several screens share one side bar type and section. For example, ContactUs and
            // ReferAFriend both resolve to ProfileNavigationViewModel and to
            // NavigationButtons.Profile.
            [GeneralScreens.Map] = (new(
                typeof(VpnMapViewModel), typeof(VpnConnectionViewModel)), NavigationButtons.Map),

            [GeneralScreens.Statistics] = (new(
                typeof(StatisticViewModel), typeof(StatisticsNavigationViewModel)), NavigationButtons.Statistics),

            [GeneralScreens.ProfileOverview] = (new(
                typeof(ProfileOverviewViewModel), typeof(ProfileNavigationViewModel)), NavigationButtons.Profile),

            [GeneralScreens.ContactUs] = (new(
                typeof(ContactUsNavigationViewModel), typeof(ProfileNavigationViewModel)), NavigationButtons.Profile),

            [GeneralScreens.ReferAFriend] = (new(
                typeof(ReferFriendViewModel), typeof(ProfileNavigationViewModel)), NavigationButtons.Profile),

            [GeneralScreens.GeneralSettings] = (new(
                typeof(GeneralSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),

            [GeneralScreens.AutoConnectSettings] = (new(
                typeof(AutoConnectSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),

            [GeneralScreens.AppearanceSettings] = (new(
                typeof(AppearanceSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),

            [GeneralScreens.SplitTunnelingSettings] = (new(
                typeof(SplitTunnelingSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),

            [GeneralScreens.LanguageSettings] = (new(
                typeof(LanguageSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),
        }.ToFrozenDictionary();

    /// <summary>
    /// Gets the navigation state (view model types) for the specified application screen.
    /// </summary>
    public static NavigationState GetNavigationStateByScreenName(GeneralScreens screen)
    {
        // Indexes the frozen table directly, so a screen without an entry throws
        // KeyNotFoundException instead of returning null.
        return _states[screen].State;
    }

    /// <summary>
    /// Gets the navigation button for the specified application screen.
    /// </summary>
    public static NavigationButtons GetNavigationButtonByScreenName(GeneralScreens screen)
    {
        // Reads the section half of the same entry. For GeneralScreens.LanguageSettings this
        // yields NavigationButtons.Settings.
        return _states[screen].Section;
    }

    /// <summary>
    /// Reverses the section column above, but keeps only one screen per section. Profile opens
    /// ProfileOverview rather than ContactUs or ReferAFriend, and Settings opens GeneralSettings
    /// out of its five screens.
    /// </summary>
    private static readonly FrozenDictionary<NavigationButtons, GeneralScreens> _defaultScreenBySection =
        new Dictionary<NavigationButtons, GeneralScreens>
        {
            [NavigationButtons.Map] = GeneralScreens.Map,
            [NavigationButtons.Statistics] = GeneralScreens.Statistics,
            [NavigationButtons.Profile] = GeneralScreens.ProfileOverview,
            [NavigationButtons.Settings] = GeneralScreens.GeneralSettings,
        }.ToFrozenDictionary();

    /// <summary>
    /// Returns the default root screen for the given navigation section.
    /// </summary>
    public static GeneralScreens GetDefaultScreen(NavigationButtons section)
    {
        // A section missing from the table throws KeyNotFoundException. The four entries cover
        // Map, Statistics, Profile and Settings.
        return _defaultScreenBySection[section];
    }
}
