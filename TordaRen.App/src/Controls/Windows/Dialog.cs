/*
 * Modal dialog window centered on its owner, with a description, an optional extra content slot
 * and a rounded clip that is rebuilt on load and on every resize.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TordaRen.App.Controls.Windows;

public class Dialog : ModalWindowBase
{
	public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
		nameof(Description),
		typeof(string),
		typeof(Dialog)
	);

	public static readonly DependencyProperty AdditionalContentProperty = DependencyProperty.Register(
		nameof(AdditionalContent),
		typeof(object),
		typeof(Dialog)
	);

	protected override string StyleResourceKey => "DialogStyle";

	public string Description
	{
		get => (string)GetValue(DescriptionProperty);
		set => SetValue(DescriptionProperty, value);
	}

	public object AdditionalContent
	{
		get => GetValue(AdditionalContentProperty);
		set => SetValue(AdditionalContentProperty, value);
	}

	public Dialog()
	{
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Loaded += (_, _) => UpdateWindowClip();
		SizeChanged += (_, _) => UpdateWindowClip();
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();

		// The casts are unchecked, so the template must hold a ContentPresenter named
		// TitleBarAreaHost whose content template contains a ButtonBase named CloseButton, or this
		// throws. ApplyTemplate instantiates the presenter's template now so the button can be
		// found.
		var titleBarArea = (ContentPresenter)Template.FindName("TitleBarAreaHost", this);
		titleBarArea.ApplyTemplate();
		((ButtonBase)titleBarArea.ContentTemplate.FindName("CloseButton", titleBarArea)).Click += (_, _) => Close();
	}

	private void UpdateWindowClip()
	{
		var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
		Clip = new RectangleGeometry(bounds, 7, 7);
	}
}
