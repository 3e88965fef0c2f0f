/*
 * A connection-pipeline step that wraps the rest of the pipeline and turns most failures into a
 * FailureVpnConnectPipelineResult. Gateway exhaustion is reported and logged, cancellation is
 * ignored, and any other exception is logged. An authentication error from the HTTP layer logs the
 * user out first. VpnConnectFaultException, which VpnConflictCheckBehavior throws, is rethrown so
 * that it reaches the caller.
 */
using TordaRen.App.Services.Modals;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Exceptions;
using TordaRen.Infrastructure.Http.Exceptions;
using TordaRen.UI.Shared.Localization;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Vpn.Behaviors;

internal sealed class VpnErrorHandlingBehavior : IVpnConnectionBehavior
{
    private readonly IUserAuthenticator _userAuthenticator;
    private readonly IErrorLogReporter _errorLogReporter;
    private readonly ILogger<VpnErrorHandlingBehavior> _logger;

    public VpnErrorHandlingBehavior(
        IUserAuthenticator userAuthenticator,
        IErrorLogReporter errorLogReporter,
        ILogger<VpnErrorHandlingBehavior> logger)
    {
        _userAuthenticator = userAuthenticator;
        _errorLogReporter = errorLogReporter;
        _logger = logger;
    }

    public async Task<VpnConnectPipelineResult> Execute(
        VpnConnectionContext context,
        Func<CancellationToken, Task<VpnConnectPipelineResult>> next,
        CancellationToken ct)
    {
        try
        {
            // Catch clauses are tried in order, so the specific cases must stay above the general
            // Exception clause.
            return await next(ct);
        }
        catch (RetryServerGatewayException ex)
        {
            // Only this failure is reported to the error log; the generic catch below only logs
            // locally.
            _errorLogReporter.Report("connection_failed", new Dictionary<string, object>
            {
                ["message"] = "All server gateways exhausted",
                ["error"] = (string?)ex.Message,
            });
            _logger.LogError(ex, "All server gateways exhausted while connecting to VPN");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is expected control flow, not an error.
        }
        catch (HttpErrorResponseException ex) when (ex.Error.Code is "invalid_token" or "token_expired" or "unauthorized")
        {
            _logger.LogWarning("Session is invalid or expired when trying to get connect credentials");
            // Any of the three token error codes means the session can no longer get credentials,
            // so the user is logged out before the failure result is returned.
            await _userAuthenticator.LogOutAsync();

            return new VpnConnectPipelineResult.FailureVpnConnectPipelineResult();
        }
        catch (VpnConnectFaultException)
        {
            // Without this clause, the general Exception clause would swallow fault exceptions and
            // turn them into a plain failure result.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while connecting to VPN");
        }

        // Reached after gateway exhaustion, cancellation or any other logged exception.
        return new VpnConnectPipelineResult.FailureVpnConnectPipelineResult();
    }
}
