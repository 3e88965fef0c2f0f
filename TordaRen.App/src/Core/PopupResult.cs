/*
 * Pairs a popup's result object with the window's nullable dialog result.
 */
namespace TordaRen.App.Core;

public readonly struct PopupResult<TResult>(TResult resultObject, bool? dialogResult)
{
	public TResult ResultObject { get; } = resultObject;

	public bool? DialogResult { get; } = dialogResult;
}
