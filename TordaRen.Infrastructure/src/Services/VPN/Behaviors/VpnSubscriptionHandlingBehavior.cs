using System;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.State;
using TordaRen.Core.Interfaces.VPN;

namespace TordaRen.Infrastructure.Services.VPN.Behaviors;

/// <summary>
/// Checks if the user has an active subscription and denies the connection if they don't, resolving the pricing.
/// If no user is signed in (empty email), resolves the login instead.
/// Passes through when an active subscription is detected.
/// </summary>
public sealed class VpnSubscriptionHandlingBehavior(
	IVolatileStateHolder volatileStateHolder,
	IIdentityUrlResolver identityUrlResolver) : IVpnConnectionBehavior
{
	public async Task<VpnConnectPipelineResult> Execute(
		VpnConnectionContext context,
		Func<CancellationToken, Task<VpnConnectPipelineResult>> next,
		CancellationToken ct)
	{
		// Sign-in is checked before the subscription, so a signed-out user is sent to login rather
		// than to pricing.
		if (volatileStateHolder.Email == string.Empty)
		{
			identityUrlResolver.ResolveLogin();
			return new VpnConnectPipelineResult.DeniedVpnConnectPipelineResult();
		}

		if (volatileStateHolder.HasActiveSubscription)
			return await next(ct).ConfigureAwait(false);

		// Pricing is resolved only when a user is signed in and has no active subscription; next
		// is not called, so no gateway is tried.
		await identityUrlResolver.ResolvePricing(ct).ConfigureAwait(false);
		return new VpnConnectPipelineResult.DeniedVpnConnectPipelineResult();
	}
}
