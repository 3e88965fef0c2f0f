namespace TordaRen.App.ViewModels.Base;

/// <summary>
/// Modal dialog.
/// Can be closed by the user.
/// </summary>
public abstract class DialogViewModelBase : ModalWindowViewModelBase
{
	/// <summary>
	/// Subclasses override this to make a dialog non-closable by the user.
	/// </summary>
	public virtual bool AllowsClosing => true;
	
	protected DialogViewModelBase()
	{
		// Just to make it more explicit
	}
}
