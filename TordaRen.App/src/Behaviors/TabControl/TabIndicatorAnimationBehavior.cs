/*
 * Slides an indicator element along a Canvas so it sits under the selected tab of a bound
 * TabControl. A SelectedIndex change either animates Canvas.Left or, when IsAnimated is false,
 * sets it at once, while attaching the behavior or changing TabControl always snaps it. The target
 * position is the count of visible tabs before the index times the fixed TabWidth, so collapsed
 * tabs take no slot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;

namespace TordaRen.App.Behaviors.TabControl;

public class TabIndicatorAnimationBehavior : Behavior<FrameworkElement>
{
	public System.Windows.Controls.TabControl TabControl
	{
		get => (System.Windows.Controls.TabControl)GetValue(TabControlProperty);
		set => SetValue(TabControlProperty, value);
	}

	public double TabWidth
	{
		get => (double)GetValue(TabWidthProperty);
		set => SetValue(TabWidthProperty, value);
	}

	public Duration AnimationDuration
	{
		get => (Duration)GetValue(AnimationDurationProperty);
		set => SetValue(AnimationDurationProperty, value);
	}

	public int SelectedIndex
	{
		get => (int)GetValue(SelectedIndexProperty);
		set => SetValue(SelectedIndexProperty, value);
	}

	public bool IsAnimated
	{
		get => (bool)GetValue(IsAnimatedProperty);
		set => SetValue(IsAnimatedProperty, value);
	}

	/// <summary>
	/// Both the attached element and the TabControl are needed, and until both are set every
	/// positioning call returns without effect.
	/// </summary>
	private bool IsReady => AssociatedObject is not null && TabControl is not null;

	public static readonly DependencyProperty TabWidthProperty = DependencyProperty.Register(
		nameof(TabWidth),
		typeof(double),
		typeof(TabIndicatorAnimationBehavior),
		new PropertyMetadata(100d));

	public static readonly DependencyProperty AnimationDurationProperty = DependencyProperty.Register(
		nameof(AnimationDuration),
		typeof(Duration),
		typeof(TabIndicatorAnimationBehavior),
		new PropertyMetadata(new Duration(TimeSpan.FromMilliseconds(200))));

	public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
		nameof(SelectedIndex),
		typeof(int),
		typeof(TabIndicatorAnimationBehavior),
		new PropertyMetadata(0, OnSelectedIndexChanged));

	public static readonly DependencyProperty TabControlProperty = DependencyProperty.Register(
		nameof(TabControl),
		typeof(System.Windows.Controls.TabControl),
		typeof(TabIndicatorAnimationBehavior),
		new PropertyMetadata(null, OnTabControlChanged));

	public static readonly DependencyProperty IsAnimatedProperty = DependencyProperty.Register(
		nameof(IsAnimated),
		typeof(bool),
		typeof(TabIndicatorAnimationBehavior),
		new PropertyMetadata(true));

	private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is TabIndicatorAnimationBehavior behavior)
			behavior.MoveToIndex((int)e.NewValue);
	}

	private static void OnTabControlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is TabIndicatorAnimationBehavior behavior)
			behavior.SyncPositionImmediate();
	}

	protected override void OnAttached()
	{
		base.OnAttached();
		SyncPositionImmediate();
	}

	private void MoveToIndex(int index)
	{
		if (!IsReady)
			return;

		if (IsAnimated)
			AnimateToIndex(index);
		else
			SyncPositionImmediate();
	}

	private void SyncPositionImmediate()
	{
		if (!IsReady)
			return;

		// Clearing the running animation first is required, because an active animation on
		// Canvas.Left would override the local value set next.
		AssociatedObject.BeginAnimation(Canvas.LeftProperty, null);
		Canvas.SetLeft(AssociatedObject, GetVisibleIndex(SelectedIndex) * TabWidth);
	}

	private void AnimateToIndex(int index)
	{
		if (!IsReady)
			return;

		// Only To is set, so the animation starts from the current position, even mid-flight from
		// an earlier animation, and QuarticEase with EaseOut decelerates into the target.
		var animation = new DoubleAnimation
		{
			To = GetVisibleIndex(index) * TabWidth,
			Duration = AnimationDuration,
			EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseOut }
		};
		AssociatedObject.BeginAnimation(Canvas.LeftProperty, animation);
	}

	/// <summary>
	/// Counts tabs before index whose container exists and is not Collapsed, so Hidden tabs still
	/// count. Example: tabs 0 and 2 visible and tab 1 collapsed, index 2 gives 1, so Left is 1 ×
	/// 100 = 100 with the default TabWidth. The loop caps at Items.Count, and a container not yet
	/// generated is skipped.
	/// </summary>
	private int GetVisibleIndex(int index)
	{
		var visibleCount = 0;

		for (var i = 0; i < index && i < TabControl.Items.Count; i++)
		{
			if (TabControl.ItemContainerGenerator.ContainerFromIndex(i) is not TabItem tabItem || tabItem.Visibility == Visibility.Collapsed)
				continue;

			visibleCount++;
		}

		return visibleCount;
	}
}
