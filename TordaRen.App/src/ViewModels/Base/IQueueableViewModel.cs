namespace TordaRen.App.ViewModels.Base;

/// <summary>
/// A view model that IModalService shows one at a time from its queue: a modal window or an overlay.
/// </summary>
public interface IQueueableViewModel;
