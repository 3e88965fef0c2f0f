/*
 * Maps each general screen to the view model types for the main workspace and the side bar, and to
 * the navigation button it belongs to. It also maps each section button back to its default
 * screen. Both tables are built once into frozen dictionaries and only read afterwards. A button
 * press can be resolved as button to default screen to state. Every lookup uses the indexer, so a
 * value with no entry throws KeyNotFoundException.
 */
using TordaRen.App.Services.Navigation;
using TordaRen.App.ViewModels;
using TordaRen.App.ViewModels.Map;
using TordaRen.App.ViewModels.Settings;
using TordaRen.App.ViewModels.Settings.AutoConnect;
using TordaRen.App.ViewModels.Settings.ContactUs;
using TordaRen.App.ViewModels.Settings.Profile;
using TordaRen.App.ViewModels.Settings.SplitTunnel;
using TordaRen.App.ViewModels.Statistic;
using TordaRen.Contract.Entities.Navigation;
using System.Collections.Frozen;

namespace TordaRen.App.Helpers
{
    public static class GeneralNavigationStateHelper
    {
        /// <summary>
        /// Immutable pair of view model types describing what one screen shows in the workspace and
        /// in the side bar.
        /// </summary>
        public sealed class NavigationState
        {
            public NavigationState(Type workspaceScreenViewModelType, Type sideBardScreenViewModelType)
            {
                WorkspaceScreenViewModelType = workspaceScreenViewModelType;
                SideBarScreenViewModelType = sideBardScreenViewModelType;
            }

            public Type WorkspaceScreenViewModelType { get; }

            public Type SideBarScreenViewModelType { get; }
        }

        /// <summary>
        /// Several screens share a side bar and a button. For example, ContactUs and ReferAFriend
        /// both use ProfileNavigationViewModel and NavigationButtons.Profile, so the Profile
        /// section stays selected on those screens. A new GeneralScreens value needs an entry here
        /// or its lookups will throw.
        /// </summary>
        private static readonly FrozenDictionary<GeneralScreens, (NavigationState State, NavigationButtons Button)> _states =
            new Dictionary<GeneralScreens, (NavigationState, NavigationButtons)>()
            {
                [GeneralScreens.Map] = (new NavigationState(typeof(VpnMapViewModel), typeof(VpnConnectionViewModel)), NavigationButtons.Map),
                [GeneralScreens.Statistics] = (new NavigationState(typeof(StatisticViewModel), typeof(StatisticsNavigationViewModel)), NavigationButtons.Statistics),
                [GeneralScreens.Profile] = (new NavigationState(typeof(ProfileOverviewViewModel), typeof(ProfileNavigationViewModel)), NavigationButtons.Profile),
                [GeneralScreens.ContactUs] = (new NavigationState(typeof(ContactUsNavigationViewModel), typeof(ProfileNavigationViewModel)), NavigationButtons.Profile),
                [GeneralScreens.ReferAFriend] = (new NavigationState(typeof(ReferFriendViewModel), typeof(ProfileNavigationViewModel)), NavigationButtons.Profile),
                [GeneralScreens.Settings] = (new NavigationState(typeof(GeneralSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),
                [GeneralScreens.AutoConnect] = (new NavigationState(typeof(AutoConnectSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),
                [GeneralScreens.Appearance] = (new NavigationState(typeof(AppearanceSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),
                [GeneralScreens.SplitTunneling] = (new NavigationState(typeof(SplitTunnelingSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),
                [GeneralScreens.Language] = (new NavigationState(typeof(LanguageSettingsViewModel), typeof(SettingsNavigationViewModel)), NavigationButtons.Settings),
            }.ToFrozenDictionary();

        /// <summary>
        /// Only the four section buttons are keys. Each value is also a key in _states, so a result
        /// of GetDefaultScreen can be passed straight to GetNavigationStateByScreenName. For
        /// example, Settings resolves to GeneralSettingsViewModel with SettingsNavigationViewModel.
        /// </summary>
        private static readonly FrozenDictionary<NavigationButtons, GeneralScreens> _defaultScreenBySection =
            new Dictionary<NavigationButtons, GeneralScreens>()
            {
                [NavigationButtons.Map] = GeneralScreens.Map,
                [NavigationButtons.Statistics] = GeneralScreens.Statistics,
                [NavigationButtons.Profile] = GeneralScreens.Profile,
                [NavigationButtons.Settings] = GeneralScreens.Settings,
            }.ToFrozenDictionary();

        public static NavigationState GetNavigationStateByScreenName(GeneralScreens screen)
            => _states[screen].State;

        /// <summary>
        /// Returns the section button to highlight, which for sub-screens such as Language is the
        /// parent Settings button.
        /// </summary>
        public static NavigationButtons GetNavigationButtonByScreenName(GeneralScreens screen)
            => _states[screen].Button;

        public static GeneralScreens GetDefaultScreen(NavigationButtons section)
            => _defaultScreenBySection[section];
    }
}
