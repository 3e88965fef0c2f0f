/*
 * Places a WPF popup beside its target by switching it to custom placement and supplying a
 * callback. The callback builds positions relative to the target's top-left corner from the
 * horizontal and vertical placement settings plus DPI-scaled offsets. For Top or Bottom it also
 * returns the opposite side as a second candidate, which WPF uses when the first does not fit on
 * screen.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using TordaRen.App.Behaviors.Tooltip.Enums;
using Microsoft.Xaml.Behaviors;
using CustomPopup = System.Windows.Controls.Primitives.CustomPopupPlacement;
using PopupBase = System.Windows.Controls.Primitives.Popup;
using PopupCallback = System.Windows.Controls.Primitives.CustomPopupPlacementCallback;
using PlacementMode = System.Windows.Controls.Primitives.PlacementMode;
using PrimaryAxis = System.Windows.Controls.Primitives.PopupPrimaryAxis;

namespace TordaRen.App.Behaviors;

public class CustomPopupPlacementBehavior : Behavior<PopupBase>
{
    public HorizontalPlacement HorizontalPlacement { get; set; }

    public VerticalPlacement VerticalPlacement { get; set; }

    public double VerticalOffset { get; set; }

    public double HorizontalOffset { get; set; }

    protected override void OnAttached()
    {
        base.OnAttached();
        // Custom mode is what makes WPF call CustomPopupPlacementCallback; both are set together
        // when the behavior attaches.
        AssociatedObject.Placement = PlacementMode.Custom;
        AssociatedObject.CustomPopupPlacementCallback = CalculatePopupPlacement;
    }

    protected virtual CustomPopup[] CalculatePopupPlacement(Size popupSize, Size targetSize, Point offset)
    {
        // Offsets are multiplied by the element's DPI scale, e.g. 8 at a scale of 1.5 becomes 12.
        var dpi = VisualTreeHelper.GetDpi(AssociatedObject);
        var horizontalOffset = HorizontalOffset * dpi.DpiScaleX;
        var verticalOffset = VerticalOffset * dpi.DpiScaleY;

        var primaryPlacement = CreatePlacement(VerticalPlacement, popupSize, targetSize, horizontalOffset, verticalOffset);

        // Center falls to the default arm and gets no fallback candidate.
        return VerticalPlacement switch
        {
            VerticalPlacement.Top => [primaryPlacement, CreatePlacement(VerticalPlacement.Bottom, popupSize, targetSize, horizontalOffset, verticalOffset)],
            VerticalPlacement.Bottom => [primaryPlacement, CreatePlacement(VerticalPlacement.Top, popupSize, targetSize, horizontalOffset, verticalOffset)],
            _ => [primaryPlacement],
        };
    }

    private CustomPopup CreatePlacement(
        VerticalPlacement verticalPlacement,
        Size popupSize,
        Size targetSize,
        double horizontalOffset,
        double verticalOffset)
    {
        // The horizontal offset is always added, while the vertical offset is handled per side in
        // GetVerticalPosition.
        var horizontalPosition = GetHorizontalPosition(HorizontalPlacement, popupSize.Width, targetSize.Width) + horizontalOffset;
        var verticalPosition = GetVerticalPosition(verticalPlacement, popupSize.Height, targetSize.Height, verticalOffset);

        return new CustomPopup(new Point(horizontalPosition, verticalPosition), PrimaryAxis.Horizontal);
    }

    /// <summary>
    /// Example for Center: target width 100, popup width 40 gives 50 - 20 = 30. Left puts the
    /// popup's right edge on the target's left edge.
    /// </summary>
    private static double GetHorizontalPosition(HorizontalPlacement horizontalPlacement, double popupWidth, double targetWidth)
    {
        return horizontalPlacement switch
        {
            HorizontalPlacement.Left => -popupWidth,
            HorizontalPlacement.Center => targetWidth / 2 - popupWidth / 2,
            HorizontalPlacement.Right => targetWidth,
            _ => throw new InvalidEnumArgumentException(nameof(horizontalPlacement), (int)horizontalPlacement, typeof(HorizontalPlacement))
        };
    }

    /// <summary>
    /// The gap pushes the popup away from the target. Top subtracts it: popup height 50 and gap 4
    /// give -54. Bottom adds it below the target's height, and Center adds it as a downward shift.
    /// </summary>
    private static double GetVerticalPosition(VerticalPlacement verticalPlacement, double popupHeight, double targetHeight, double gap)
    {
        return verticalPlacement switch
        {
            VerticalPlacement.Top => -popupHeight - gap,
            VerticalPlacement.Center => targetHeight / 2 - popupHeight / 2 + gap,
            VerticalPlacement.Bottom => targetHeight + gap,
            _ => throw new InvalidEnumArgumentException(nameof(verticalPlacement), (int)verticalPlacement, typeof(VerticalPlacement))
        };
    }
}
