using TordaRen.Rpc.Contract.Client;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.Rpc.Contract.Server;
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// A host that manages the lifecycle of a <see cref="NamedPipeServer"/>, handling pipe naming conflicts and replacement requests.
/// </summary>
public sealed class PipeHost : IDisposable
{
	/// <summary>
	/// A host that manages the <see cref="NamedPipeServer"/> instance.
	/// </summary>
	/// <param name="server">The server instance to manage</param>
	/// <param name="pool"></param>
	/// <param name="commandTarget"></param>
	public PipeHost(NamedPipeServer server, IClientStreamPool pool, ICommandTarget commandTarget)
	{
		this._server = server;
		this._pool = pool;
		_commandTarget = commandTarget;
	}

	private readonly NamedPipeServer _server;
	private readonly IClientStreamPool _pool;
	private readonly ICommandTarget _commandTarget;
	/// <summary>
	/// Stays null until ExecuteAsync runs, so Dispose before that does nothing.
	/// </summary>
	private CancellationTokenSource? _tokenSource;

	public void Dispose()
	{
		// Cancels before disposing so the running server observes the stop.
		_tokenSource?.Cancel();
		_tokenSource?.Dispose();
	}

	public async Task ExecuteAsync(CancellationToken ct)
	{
		// Test for pipe existence and (re)send StopPipes
		_tokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// The handler is registered before probing, so a later instance sending StopPipes can stop
		// this one.
		_commandTarget.Add<StopPipes>(StopServingPipe);
		int retryCount = 0;
		// At most 3 attempts. Each one asks the instance holding the name to stop, then waits.
		while (_server.Name.IsAvailable() && retryCount < 3)
		{
			retryCount++;
			_server.Logger.LogWarning("pipe '{PipeName}' still up when trying to start new one. Will try sending 'StopPipes' command to that pipe. Try {TryCount}", _server.Name.BaseName, retryCount);
			var request = IpcRequest.CommandRequest(new StopPipes());
			var exchangeResult = await _pool.GetClient(_server.Name).WriteRequestReadResponse(request, _tokenSource.Token)
				.ConfigureAwait(false);
			// A failed exchange throws InvalidOperationException, ending ExecuteAsync without
			// starting the server.
			exchangeResult.Unwrap(HandlePipeOperationError);

			// don't rush too much
			await Task.Delay(PipeStreamConfig.ServerExecuteWaitForStopLoopWait, _tokenSource.Token);
		}

		// After three attempts the server starts anyway, even if the name is still held.
		if (_server.Name.IsAvailable())
		{
			_server.Logger.LogWarning("pipe '{PipeName}' still up after (re)trying to stop it before starting new one. Starting new one regardless.", _server.Name.BaseName);
		}

		// start serving magically
		await _server.ExecuteAsync(_tokenSource.Token);
	}

	private IpcResponse HandlePipeOperationError(PipeOperationErrorInfo errorInfo)
	{
		throw new InvalidOperationException($"Pipe operation failed: {errorInfo}");
	}

	/// <summary>
	/// Cancels the linked source, which ends any pending retry delay and stops the server this host
	/// runs.
	/// </summary>
	private Task StopServingPipe(StopPipes pipes)
	{
		// if StopPipes command was successfully exchanged
		_tokenSource?.Cancel();
		
		return Task.CompletedTask;
	}
}
