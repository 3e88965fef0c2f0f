/*
 * Walks an ordered list of API gateways for one connect attempt, running the rest of the pipeline
 * once per gateway inside a "datacenter" phase. The first gateway whose downstream call returns
 * ends the walk with that result. AsaFailoverExhaustedException and the retriable errors are
 * logged and reported, and the next gateway is tried after a 5s pause. Any other exception escapes
 * at once. RetryServerGatewayException is thrown once every gateway has failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static TordaRen.Contract.Entities.Connection.ConnectParameters;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Exceptions;
using TordaRen.Infrastructure.Http.DataCenter;
using TordaRen.Infrastructure.Http.Exceptions;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN.Behaviors;

public sealed class VpnServerGatewayFailoverBehavior : IVpnConnectionBehavior
{
	public VpnServerGatewayFailoverBehavior(IVpnServerProvider serverProvider,
		IDataCenterService dataCenterService,
		IErrorLogReporter errorLogReporter,
		IVpnPhaseContext phaseContext,
		IVpnConnectionStateService vpnConnectionStateService,
		ILogger<VpnServerGatewayFailoverBehavior> logger)
	{
		_serverProvider = serverProvider;
		_dataCenterService = dataCenterService;
		_errorLogReporter = errorLogReporter;
		_phaseContext = phaseContext;
		_vpnConnectionStateService = vpnConnectionStateService;
		_logger = logger;
	}

	private IVpnServerProvider _serverProvider;
	private IDataCenterService _dataCenterService;
	private IErrorLogReporter _errorLogReporter;
	private IVpnPhaseContext _phaseContext;
	private IVpnConnectionStateService _vpnConnectionStateService;
	private ILogger<VpnServerGatewayFailoverBehavior> _logger;

	private static readonly TimeSpan DcRetryDelay = TimeSpan.FromSeconds(5);

	public async Task<VpnConnectPipelineResult> Execute(
		VpnConnectionContext context,
		Func<CancellationToken, Task<VpnConnectPipelineResult>> next,
		CancellationToken ct)
	{
		var gateways = ResolveServerGateways(context);
		_logger.LogInformation("Server gateway failover: {Count} gateway(s) to try", gateways.Length);

		_errorLogReporter.Log("walk_started", new Dictionary<string, object?>
		{
			["target_code"] = (context.ConnectParameters as City)?.CityCode,
			["candidates"] = gateways.Length
		});

		for (var i = 0; i < gateways.Length; i++)
		{
			// Checked before each gateway, so a cancelled connect stops between attempts; the
			// delay below also throws when cancelled.
			ct.ThrowIfCancellationRequested();

			var gateway = gateways[i];
			// Set on the shared context before calling next. After a full walk it is left at the
			// last gateway tried.
			context.ActiveServerGateway = gateway;

			_logger.LogInformation("Trying server gateway {Gateway} ({Index}/{Total})", gateway, i + 1, gateways.Length);
			_errorLogReporter.Log("dc_attempt", new Dictionary<string, object?>
			{
				["attempt"] = i + 1,
				["attempt_total"] = gateways.Length,
				["host"] = gateway
			});

			using (_phaseContext.BeginPhase("datacenter"))
			{
				try
				{
					// Any returned result ends the walk, whether or not it is a success result;
					// only a caught exception moves on to the next gateway.
					var result = await next(ct).ConfigureAwait(false);
					return result; // Connect succeeded on this gateway
				}
				catch (AsaFailoverExhaustedException ex)
				{
					_logger.LogWarning(ex, "Gateway {Gateway} attempt failed", gateway);
					_errorLogReporter.Log("dc_failed", new Dictionary<string, object?>
					{
						["dc_index"] = i,
						["dc_total"] = gateways.Length
					});
					// fall to next gateway
				}
				catch (Exception ex) when (IsRetriableGatewayError(ex))
				{
					_logger.LogWarning(ex, "/connect failed on gateway {Gateway}", gateway);
					_errorLogReporter.Log("dc_unreachable", new Dictionary<string, object?>
					{
						["dc_index"] = i,
						["dc_total"] = gateways.Length,
						["host"] = gateway,
						["reason"] = ex.Message,
						["next"] = i + 1 < gateways.Length ? gateways[i + 1] : null
					});
					// fall to next gateway
				}
			}

			// There is no pause after the last gateway, so exhaustion is reported at once. With 3
			// gateways, the walk waits at most twice, 5s each time.
			if (i + 1 < gateways.Length) // not the last gateway
			{
				// Before the pause, the status is set back to Connecting for the next attempt.
				_vpnConnectionStateService.UpdateState(Rpc.Contract.Enums.VpnConnectionStatus.Connecting, null, context.ConnectParameters);
				await Task.Delay(DcRetryDelay, ct).ConfigureAwait(false);
			}
		}

		throw new RetryServerGatewayException("Server gateway failover exhausted: all gateways failed");
	}

	/// <summary>
	/// Picks the API gateways of the server matching the target city code, keeping only those known to the data center service.
	/// Falls back to all known gateways, or to the current gateway when none are known.
	/// </summary>
	private string[] ResolveServerGateways(VpnConnectionContext context)
	{
		// If ConnectParameters is not a City, the predicate never matches and the result is null.
		// Otherwise the first server with that city code is used.
		var allGateways = _serverProvider.AllServers
			.FirstOrDefault(s => context.ConnectParameters is City city && s.ConnectionCountry.CityCode == city.CityCode)
			?.ApiGateways;

		if (allGateways is { Length: > 0 })
		{
			// Keeps the server's own order. For example, server [a,b,c] and data center [c,a] give
			// [a,c]. The match is exact string equality.
			var serverDcs = allGateways.Where(sg => _dataCenterService.AllGateways.Contains(sg)).ToArray();
			if (serverDcs.Length > 0)
				return serverDcs;
		}

		// With no known gateways, the single current gateway is used, so the loop still makes one
		// attempt.
		if (_dataCenterService.AllGateways.Length == 0)
			return [_dataCenterService.CurrentGateway];

		return _dataCenterService.AllGateways;
	}

	/// <summary>
	/// HttpErrorResponseException is retried only for these two error codes; any other code escapes
	/// the walk.
	/// </summary>
	private static bool IsRetriableGatewayError(Exception ex) => ex is (
		ServerGatewaysExhaustedException
		or
		HttpErrorResponseException
		{
			Error.Code: "server_not_available" or "invalid_server"
		}
		or
		HttpRequestException);
}
