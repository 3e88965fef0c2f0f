/*
 * Registers the dashboard's view models with Autofac in two groups, the VPN connection panel and
 * the weekly statistics, which Load sets up in turn. Every registration in this file is
 * SingleInstance. Each type therefore resolves to one object shared by all consumers in the
 * container, and any state it holds lasts as long as the container.
 */
using Autofac;
using TordaRen.App.ViewModels;
using TordaRen.App.ViewModels.Map.VpnConnectionPanel;
using TordaRen.App.ViewModels.Map.VpnConnectionPanel.Favorites;
using TordaRen.App.ViewModels.Map.VpnConnectionPanel.Recents;
using TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;
using TordaRen.App.ViewModels.Navigation;
using TordaRen.App.ViewModels.Statistic;
using TordaRen.App.ViewModels.VpnConnectionStatusBar;
using TordaRen.App.ViewModels.VpnConnectionStatusBar.States;
using TordaRen.Infrastructure.Services.Network;

namespace TordaRen.App.Configuration.UIModule;

public sealed class DashboardModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        ConfigureVpnServersPanel(builder);
        ConfigureWeeklyStatistic(builder);
    }

    private void ConfigureVpnServersPanel(ContainerBuilder builder)
    {
        // With AsSelf plus AsImplementedInterfaces, consumers can ask for either the concrete type
        // or any interface it implements, and because of SingleInstance both routes return the
        // same object.
        builder.RegisterType<RecentsViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<FavoritesViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        
        // These status view models use AsSelf alone, so they can be resolved only by concrete
        // type. Five of them also get SubscribeOnEventsWhenActivating; the cancelling and
        // disconnecting ones below do not.
        builder.RegisterType<DisconnectedStatusViewModel>().AsSelf().SingleInstance().SubscribeOnEventsWhenActivating();
        builder.RegisterType<ConnectingStatusViewModel>().AsSelf().SingleInstance().SubscribeOnEventsWhenActivating();
        builder.RegisterType<ConnectedStatusViewModel>().AsSelf().SingleInstance().SubscribeOnEventsWhenActivating();
        builder.RegisterType<OfflineStatusViewModel>().AsSelf().SingleInstance().SubscribeOnEventsWhenActivating();
        builder.RegisterType<PausedStatusViewModel>().AsSelf().SingleInstance().SubscribeOnEventsWhenActivating();
        builder.RegisterType<CancellingConnectionStatusViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<DisconnectingStatusViewModel>().AsSelf().SingleInstance();
        
        // Of the connection-state view models, only the connected one is also exposed through its
        // interfaces. The others must be requested by concrete type.
        builder.RegisterType<VpnConnectionStateDisconnectedViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<VpnConnectionStateConnectingViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<VpnConnectionStateGettingCredentialsViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<VpnConnectionStateConnectedViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<VpnConnectionStatePausedViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<VpnConnectionStateUnauthorizedViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<VpnConnectionStateSubscriptionViewModel>().AsSelf().SingleInstance();
        
        builder.RegisterType<VpnConnectionPanelViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        
        builder.RegisterType<NavigationBarViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        // The status bar is reachable by concrete type only, and like the status view models above
        // it gets SubscribeOnEventsWhenActivating.
        builder.RegisterType<VpnConnectionStatusBarViewModel>().AsSelf().SingleInstance().SubscribeOnEventsWhenActivating();
        builder.RegisterType<VpnConnectionViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        // ClientIpService has no AsSelf, so it can be resolved only through its interfaces, never
        // as ClientIpService itself.
        builder.RegisterType<ClientIpService>().AsImplementedInterfaces().SingleInstance();
    }

    /// <summary>
    /// Static because it touches nothing but the builder it is given. The statistics view model is
    /// exposed by type and interfaces, while the navigation one is exposed by concrete type only.
    /// </summary>
    private static void ConfigureWeeklyStatistic(ContainerBuilder builder)
    {
        builder.RegisterType<StatisticViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<StatisticsNavigationViewModel>().AsSelf().SingleInstance();
    }
}
