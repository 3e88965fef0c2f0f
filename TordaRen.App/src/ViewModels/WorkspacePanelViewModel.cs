using TordaRen.App.Messages.Navigation;
using TordaRen.App.ViewModels.Base;
using TordaRen.Common.Concurrency;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels;

/// <summary>
/// Hosts the main area's view model of the screen navigated to.
/// </summary>
public sealed class WorkspacePanelViewModel : SingleItemHostViewModelBase, IRecipient<NavigationResultMessage>
{
    public void Receive(NavigationResultMessage message)
    {
        UiThreadDispatcher.Post(() => SetItem(message.WorkspacePanel));
    }
}
