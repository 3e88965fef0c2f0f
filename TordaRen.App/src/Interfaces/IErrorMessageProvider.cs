/*
 * Produces message text for an exception, either general or for a connect request.
 */
namespace TordaRen.App.Interfaces;

public interface IErrorMessageProvider
{
	string GetGeneralErrorMessage(Exception exception);

	string GetConnectRequestErrorMessage(Exception exception);
}
