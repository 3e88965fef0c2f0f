/*
 * Backs a modal error box that shows error text and an optional title, falling back to a fixed
 * caption when no title is set, and closes on its primary action.
 */
using System.Threading.Tasks;
using TordaRen.App.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Resiliency;

public sealed partial class ErrorBoxViewModel : ModalWindowViewModelBase
{
	[ObservableProperty]
	private string _errorText = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ErrorTitleCaption))]
	public partial string? ErrorTitle { get; set; }

	/// <summary>
	/// Recomputed from ErrorTitle, whose change notification also raises this property.
	/// </summary>
	public string ErrorTitleCaption => this.ErrorTitle ?? "Something went wrong";

	protected override Task OnPrimaryAction()
	{
		Close();
		return Task.CompletedTask;
	}
}
