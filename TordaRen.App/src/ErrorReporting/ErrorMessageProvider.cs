/*
 * Turns exceptions into user-facing text from the app's resources, with one mapping for general
 * failures and one for connect requests. Both match on the exception type and pass HTTP error
 * responses to MapGenericErrorMessage by error code. HttpRequestException goes to
 * MapRequestException, which reads the network status service at call time to pick a no-internet
 * or a general message.
 */
using TordaRen.App.Interfaces;
using TordaRen.Contract.Exceptions;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Infrastructure.Http.Errors;
using TordaRen.Infrastructure.Http.Exceptions;
using System.Net.Http;

namespace TordaRen.App.ErrorReporting;

public sealed class ErrorMessageProvider : IErrorMessageProvider
{
	private readonly INetworkConnectionStatusService _networkConnectionStatusService;

	public ErrorMessageProvider(INetworkConnectionStatusService networkConnectionStatusService)
	{
		_networkConnectionStatusService = networkConnectionStatusService;
	}

	public string GetGeneralErrorMessage(Exception exception)
	{
		var message = exception switch
		{
			HttpErrorResponseException error => MapGenericErrorMessage(error.Error),
			HttpRequestException => MapRequestException(),
			VpnServiceUnavailableException => Properties.Resources.VpnServiceUnavailableErrorMessage,
			_ => Properties.Resources.GeneralErrorMessage
		};

		return message;
	}

	public string GetConnectRequestErrorMessage(Exception exception)
	{
		var message = exception switch
		{
			TimeoutException => Properties.Resources.ConnectionErrorMessage_Timeout,
			HttpErrorResponseException error => error.Error.Code == "connection_limit_reached"
				? Properties.Resources.ConnectionErrorMessage_ConnectionLimit
				: MapGenericErrorMessage(error.Error),
			VpnServiceUnavailableException => Properties.Resources.VpnServiceUnavailableErrorMessage,
			HttpRequestException => MapRequestException(),
			_ => Properties.Resources.ConnectionErrorMessage_Generic
		};

		return message;
	}

	private static string MapGenericErrorMessage(ErrorMessage error)
	{
		// Codes compare exactly and case-sensitively. For example, "token_expired" gives the
		// session-expired text, while "Token_Expired" or an unlisted code falls to the general
		// HTTP message.
		return error.Code switch
		{
			"no_subscription" => Properties.Resources.HttpErrorMessage_SubscriptionRequired,
			"invalid_token" => Properties.Resources.HttpErrorMessage_InvalidSession,
			"token_expired" => Properties.Resources.HttpErrorMessage_SessionExpired,
			_ => Properties.Resources.HttpRequestError_General
		};
	}

	private string MapRequestException()
	{
		if (!_networkConnectionStatusService.HasInternetAccess)
		{
			return Properties.Resources.HttpRequestError_NoInternet;
		}

		return Properties.Resources.HttpRequestError_General;
	}
}
