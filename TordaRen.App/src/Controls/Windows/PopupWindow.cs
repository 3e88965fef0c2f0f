/*
 * Modal popup window centered on its owner, with an AllowsDragging flag defaulting to false and a
 * StyleResourceKey of PopupWindowStyle.
 */
using System.Windows;

namespace TordaRen.App.Controls.Windows;

public class PopupWindow : ModalWindowBase
{
	public static readonly DependencyProperty AllowsDraggingProperty = DependencyProperty.Register(
		nameof(AllowsDragging),
		typeof(bool),
		typeof(PopupWindow),
		new PropertyMetadata(false)
	);

	protected override string StyleResourceKey => "PopupWindowStyle";

	public bool AllowsDragging
	{
		get => (bool)GetValue(AllowsDraggingProperty);
		set => SetValue(AllowsDraggingProperty, value);
	}

	public PopupWindow()
	{
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
	}
}
