/*
 * Runs a named pipe listener in the background after startup and turns each client's single
 * message into a NamedPipeMessage for the messenger. RunServerAsync builds a new one-instance pipe
 * on each pass of its loop, waits for one client, hands it to ProcessClientAsync and then disposes
 * the pipe, so clients are served one after another. OnBeforeShutdown cancels the shared token,
 * which ends the loop.
 */
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRen.Infrastructure.Services.Application;

public sealed partial class NamedPipeServer : IAfterInit, IBeforeShutdown
{
    private readonly IMessenger _messenger;
    private readonly ILogger<NamedPipeServer> _logger;
    /// <summary>
    /// Shared by the connection wait and the read, and cancelled once at shutdown.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource;

    public NamedPipeServer(IMessenger messenger, ILogger<NamedPipeServer> logger)
    {
        _messenger = messenger;
        _logger = logger;
        _cancellationTokenSource = new CancellationTokenSource();
    }


    public Task OnAfterInit()
    {
        // The loop is not awaited, so initialization finishes at once while the server keeps
        // running.
        _ = RunServerAsync().SafeIgnore(_logger);
        return Task.CompletedTask;
    }

    public Task OnBeforeShutdown()
    {
        _cancellationTokenSource.Cancel();
        return Task.CompletedTask;
    }


    private async Task RunServerAsync()
    {
        while (true)
        {
            try
            {
                using var currentIdentity = WindowsIdentity.GetCurrent();
                PipeSecurity pipeSecurity = new();
                // The ACL has a single allow rule, giving read and write access to the current
                // user's SID.
                pipeSecurity.AddAccessRule(new PipeAccessRule(currentIdentity.User, PipeAccessRights.ReadWrite, AccessControlType.Allow));

                // At most one server instance with this name, in message mode; the stream is
                // disposed at the end of each iteration.
                await using var serverStream = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, BufferSize, BufferSize, pipeSecurity);

                await serverStream.WaitForConnectionAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
                await ProcessClientAsync(serverStream).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Reached when shutdown cancels the wait; any other exception is logged below and
                // the loop creates a fresh pipe.
                _logger.LogInformation("Pipe server is stopping...");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Pipe server error");
            }
        }
    }

    private async Task ProcessClientAsync(NamedPipeServerStream serverStream)
    {
        try
        {
            var buffer = new byte[BufferSize];
            // Only one read is made, so at most BufferSize bytes of a message are used.
            var bytesRead = await serverStream.ReadAsync(buffer, _cancellationTokenSource.Token).ConfigureAwait(false);

            // A client that closes without writing gives zero bytes, and an empty message is still
            // published.
            var message = bytesRead == 0 ? string.Empty : System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
            _messenger.SendOnBackgroundThread(new NamedPipeMessage(message));
        }
        catch (Exception ex)
        {
            // Cancellation during the read is logged here, not rethrown; the loop's next
            // WaitForConnectionAsync then sees the cancelled token and stops.
            _logger.LogError(ex, "Client processing error");
        }
    }
}
