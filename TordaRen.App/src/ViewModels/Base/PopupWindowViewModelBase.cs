namespace TordaRen.App.ViewModels.Base;

/// <summary>
/// Modal dialog that cannot be closed by the user.
/// To close this popup, the app. logic needs to call Close() method.
/// </summary>
public abstract class PopupWindowViewModelBase : ModalWindowViewModelBase
{
	protected PopupWindowViewModelBase()
	{
		// Just to make it more explicit
	}
}
