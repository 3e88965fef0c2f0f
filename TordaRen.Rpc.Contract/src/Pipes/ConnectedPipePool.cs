using System.Collections.Concurrent;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Factory;
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// A thread-heavy class that manages pipe pool within itself.
/// Controls execution loop of connected pipes.
/// </summary>
public class ConnectedPipePool
{
	/// <summary>
	/// Each partition maps to a dictionary used as a concurrent set of pipes; the bool value is
	/// written as true and never read.
	/// </summary>
	public ConnectedPipePool(ILogger<ConnectedPipePool> logger)
	{
		this.Logger = logger;
		_pool = new();
	}
	
	private ILogger<ConnectedPipePool> Logger { get; }
	/// <summary>
	/// A pool of connected pipes, each with exclusive access to it
	/// </summary>
	private readonly ConcurrentDictionary<PipePartition, ConcurrentDictionary<PipeStreamConnected, bool>> _pool;

	/// <summary>
	/// Continues to use given pipes for exclusive performs while connection is not broken/expired and <paramref name="stopToken"/> is not signalled
	/// </summary>
	/// <param name="pipe"></param>
	/// <param name="use"></param>
	/// <param name="stopToken"></param>
	public void ExclusiveUseLoop(PipeStreamExclusive pipe, UseExclusive use, CancellationToken stopToken)
	{
		// Run the internal loop on thread-pool to not block callers that wish to continue quickly
		_ = Task.Run(() => ExclusiveUseLoopInternal(pipe, use, stopToken), stopToken);
	}
	
	/// <summary>
	/// <para>Searches the connected pipe pool for pipe(s) that should serve the requested <paramref name="namePublic"/>.</para>
	/// <para>Enters the pipe exclusively while it is found and the usage is made feasible (not expired to use)</para>
	/// <para>Discards broken or expired pipes.</para>
	/// </summary>
	/// <param name="namePublic"></param>
	/// <returns>For faster access return <see cref="PipeStreamExclusive"/> over the common <see cref="PipeStream"/></returns>
	internal PipeStreamExclusive? TryEnter(PipePublicName namePublic)
	{
		// Several partitions can share one base name, one per foreign process id. The first
		// partition that yields a usable pipe wins, and key order is not defined.
		foreach (var partition in _pool.Keys)
		{
			if (partition.Name != namePublic.BaseName)
				continue;

			var pipe = TryEnter(partition);
			if (pipe is not null)
				return pipe;
		}
		return null;
	}
	
	/// <summary>
	/// Creates an empty set for an unknown partition. Broken and expired pipes met before the first
	/// usable one are removed; pipes after it are not examined.
	/// </summary>
	internal PipeStreamExclusive? TryEnter(PipePartition partition)
	{
		// examine partition pool set, will be consumed lazily so that until we find any available pipe previous ones will be removed from the set
		var partitionIter = _pool.GetOrAdd(partition, _ => new ConcurrentDictionary<PipeStreamConnected, bool>());
		PipeStreamExclusive? result = null;
		HashSet<PipeStreamConnected> removedPipes = new();
		foreach (var pipeConnected in partitionIter.Keys)
		{
			// remove broken pipes
			if (pipeConnected.IsBroken)
			{
				removedPipes.Add(pipeConnected);
				continue;
			}

			// attempt to enter the pipe for exclusive work
			result = pipeConnected.TryEnter();
			// if denied, it is exclusively owned elsewhere already
			if (result is null)
				continue;

			// work denied, discard result
			if (pipeConnected.IsExpired)
			{
				// next time will be open for exclusive work - more chances given
				result = null;

				// mark pipe for removal
				removedPipes.Add(pipeConnected);
				// Expiry is checked only after entering, so an expired pipe still held elsewhere
				// stays in the set until a later pass.
				continue;
			}

			// found a pipe for us
			break;
		}

		// remove all residue pipes that has been met so far, even if not finding a pipe for us
		foreach (var removedPipe in removedPipes)
		{
			// The cause is read at removal time, so a broken pipe that has also expired is logged
			// as expired.
			var removeCause = removedPipe.IsExpired ? "expired" : "broken";
			Logger.LogDebug("pipe '{PipeName}': removing {RemoveCause} pipe.", partition.Name, removeCause);
			// Another thread may have removed the same pipe already; that is only logged, and the
			// pipe is disposed either way.
			if(!partitionIter.TryRemove(removedPipe, out _))
				Logger.LogDebug("pipe '{PipeName}': unable to remove the {RemoveCause} pipe.", partition.Name, removeCause);

			// get rid of the disposable PipeStream storage
			removedPipe.Dispose();
		}

		// only useful if result is not null
		return result;
	}
	
	internal async Task<Result<PipeStreamExclusive, ConnectErrorInfo>> TryConnectOne(IPipeConnect pipeConnect, PipePublicName namePublic, CancellationToken token)
	{
		// Every newly connected pipe joins the pool; only the first one stays entered for the
		// caller.
		var tryConnect = await TryConnectAll(pipeConnect, namePublic, token).ConfigureAwait(false);
		return tryConnect.Select(TakeOneReleaseRest);
	}
	
	internal async Task<Result<PipeStreamExclusive[], ConnectErrorInfo>> TryConnectAll(IPipeConnect pipeConnect, PipePublicName namePublic, CancellationToken token)
	{
		var tryRes = await pipeConnect.TryConnect(namePublic, token).ConfigureAwait(false);
		return tryRes.Select(pipes =>
		{
			// The partition comes from the first pipe's foreign process, so all pipes of one
			// connect call land in one partition.
			var partition = DerivePartition(namePublic, pipes);
			return TakeAllMaybe(partition, pipes);
		});
	}
	
	/// <summary>
	/// Takes the first <see cref="PipeStreamExclusive"/> from given set, while releasing rests.
	/// </summary>
	/// <param name="pipes"></param>
	/// <returns></returns>
	private Result<PipeStreamExclusive, ConnectErrorInfo> TakeOneReleaseRest(
		PipeStreamExclusive[] pipes)
	{
		// for all except first
		foreach (var pipeExclusive in pipes.Skip(1))
		{
			// return to non-exclusive state
			pipeExclusive.Dispose();
		}

		// TakeAllMaybe never reports success with an empty array, so index 0 exists here.
		return pipes[0];
	}

	/// <summary>
	/// The expiry check runs before the first call, so an already expired pipe is never used. Stop
	/// and broken checks run only after each use. Leaving the block disposes the exclusive handle.
	/// </summary>
	private async Task ExclusiveUseLoopInternal(PipeStreamExclusive pipe, UseExclusive use, CancellationToken stopToken)
	{
		using (pipe)
		{
			while (!pipe.PipeConnected.IsExpired)
			{
				await use(pipe, stopToken).ConfigureAwait(false);

				if (stopToken.IsCancellationRequested)
					break;

				if (pipe.PipeConnected.IsBroken)
					break;
			}
		}
	}

	private Result<PipeStreamExclusive[], ConnectErrorInfo> TakeAllMaybe(
		PipePartition partition,
		PipeStreamConnected[] connectedSet)
	{
		// An empty set is an error rather than an empty success, so callers can index the first
		// element.
		if (connectedSet.Length == 0)
		{
			return new ConnectErrorInfo(
				ConnectError.ConnectedSetZero,
				ForeignProcessInfo: null,
				Message: $"Expecting a non-empty pipe set. Got empty.",
				null);
		}

		// examine partition pool set, either get one that exists for given partition or create an empty set
		var partitionIter = _pool.GetOrAdd(partition, _ => new ConcurrentDictionary<PipeStreamConnected, bool>());
		LogPipeCountIfNeeded(partition, partitionIter.Count);
		// The lifetime is picked from the pool size before this batch is added. For example, 5
		// pooled pipes give no expiry even when 10 new pipes arrive.
		var lifetimeIfLoaded = GetTimeToLive(partitionIter.Count);

		// return taken pipes
		HashSet<PipeStreamExclusive> taken = new();
		foreach (var pipeConnected in connectedSet)
		{
			// The lifetime is set before entering and adding, so no pipe enters a crowded pool
			// without one.
			if (lifetimeIfLoaded.HasValue)
				pipeConnected.ExpireAfter(lifetimeIfLoaded.Value);

			var connectedToExclusive = pipeConnected.TryEnter();
			if (connectedToExclusive is not null)
			{
				// acquired exclusive access
				taken.Add(connectedToExclusive);
			}

			// Pipes are pooled whether or not this caller entered them; other callers' TryEnter
			// skips those still held.
			if (!partitionIter.TryAdd(pipeConnected, true))
				Logger.LogWarning("pipe '{PipeName}': unable to add connected pipe to the set.", partition.Name);
			else
				Logger.LogTrace("pipe '{PipeName}': added connected pipe.", partition.Name);

		}

		// if we made at least one...
		if (taken.Count > 0)
		{
			// return array of taken pipes
			return taken.ToArray();
		}
		
		return new ConnectErrorInfo(
			ConnectError.ConnectedSetUnableToEnter,
			ForeignProcessInfo: null,
			Message: $"Unable to transition from connected to exclusive state when given the connected pipe set.",
			null);
	}

	/// <summary>
	/// Uses the same thresholds as GetTimeToLive: 7 to 18 pipes log at debug, 19 or more at
	/// warning.
	/// </summary>
	private void LogPipeCountIfNeeded(PipePartition partition, int count)
	{
		// recommended pipe count by this implementations style
		if (count > 18)
		{
			Logger.LogWarning("pipe '{PipeName}': the number of pipe pool connections is too high ({PipeCount}). Pipe is being hogged.",
				partition.Name, count);
		}
		else if (count > 6)
		{
			Logger.LogDebug("pipe '{PipeName}': the number of pipe pool connections is more than desired ({PipeCount}). Pipe used too often.",
				partition.Name, count);
		}
	}

	/// <summary>
	/// For example, 6 pipes give no expiry, 7 to 18 give PipeConnectedTimeToLiveAboveDesired, and
	/// 19 or more give PipeConnectedTimeToLiveAboveMax.
	/// </summary>
	private static TimeSpan? GetTimeToLive(int count)
	{
		/* NOTE
		 * This is WIP to stabilize the volume of pipe connections within a pool, to not hog the pc, yet to also avoid unnecessary reconnects for further operations.
		 * This implementation allows each pipe connection to live for some unspecified time, when the pipe pool registers a high volume of pipe connections. Such connections expire and forced to reconnect.
		 * The idea is that in a normal situation, the pipe connections will not be dismissed,
		 * but once there is a higher volume of pipe connections (or a problematic behavior),
		 * the pool will prevent infinite allocation of pipe connections and will impose a time limit for each of the pipes to serve.
		 */

		if (count <= 6)
			// normal amount, keep pipes for all eternity
			return null;

		if (count <= 18)
			// still ok-ish, keep pipes for some significant time
			return PipeStreamConfig.PipeConnectedTimeToLiveAboveDesired;

		// this is an abnormality, let the pipes expire soon
		return PipeStreamConfig.PipeConnectedTimeToLiveAboveMax;
	}

	private static PipePartition DerivePartition(PipePublicName namePublic, PipeStreamConnected[] connectedSet)
	{
		// -1 stands for an empty set or an unknown foreign process id.
		var partitionProcessId = connectedSet.FirstOrDefault()?.Stream.ForeignProcessId ?? -1;
		var partition = new PipePartition(namePublic.BaseName, partitionProcessId);
		return partition;
	}
}
