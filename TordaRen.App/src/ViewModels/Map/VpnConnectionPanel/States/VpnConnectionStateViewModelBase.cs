/*
 * Base for VPN connection panel state view models; it adds an observable current connection
 * country to the activation hooks.
 */
using TordaRen.App.ViewModels.Base;
using TordaRen.Contract.Entities.Server;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States
{
    public abstract partial class VpnConnectionStateViewModelBase : LifecycleViewModelBase
    {
        [ObservableProperty]
        public partial ConnectionCountry? CurrentConnectionCountry { get; set; }
    }
}
