/*
 * Holds at most one overlay. Showing an overlay replaces the current one, and IsOverlayVisible is
 * raised with every change.
 */
using TordaRen.App.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TordaRen.App.ViewModels;

public sealed partial class OverlayHost : ObservableObject, IOverlayHost
{
    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    [NotifyPropertyChangedFor(nameof(IsOverlayVisible))]
    public partial OverlayViewModelBase CurrentOverlay { get; private set; }

    public bool IsOverlayVisible => CurrentOverlay is not null;

    public void ShowOverlay(OverlayViewModelBase overlay) => CurrentOverlay = overlay;

    public void HideOverlay(OverlayViewModelBase overlay)
    {
        // The clear only runs if this exact instance is still shown, so a late hide cannot remove
        // a newer overlay.
        if (ReferenceEquals(CurrentOverlay, overlay))
            CurrentOverlay = null!;
    }
}
