using TordaRen.Contract.Entities.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.Messages.Navigation;

/// <summary>
/// The screen reached by a navigation, with the view models for the workspace and the side bar.
/// </summary>
public sealed record NavigationResultMessage(ObservableObject WorkspacePanel, ObservableObject SideBarPanel, GeneralScreens Screen);
