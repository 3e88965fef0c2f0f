/*
 * Listens on a named pipe that only the current Windows user can access, and passes each client's
 * text to the app as a NamedPipeMessage on the messenger. OnAfterInit starts the listening loop
 * and OnBeforeShutdown cancels the shared token, which ends it. Each loop pass creates a fresh
 * pipe, waits for one client, reads one message, then disposes the pipe and starts again.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Common.Extensions;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.Application;

public sealed partial class NamedPipeServer : IAfterInit, IBeforeShutdown
{
    private readonly IMessenger _messenger;

    private readonly ILogger<NamedPipeServer> _logger;

    private readonly CancellationTokenSource _cancellationTokenSource;

    public NamedPipeServer(IMessenger messenger, ILogger<NamedPipeServer> logger)
    {
        _messenger = messenger;
        _logger = logger;
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public Task OnAfterInit()
    {
        // The loop is not awaited, so initialization finishes at once while the server runs in the
        // background until cancelled.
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
        // Any failure other than cancellation is logged and the loop retries right away with a new
        // pipe, with no delay.
        while (true)
        {
            try
            {
                using var currentIdentity = WindowsIdentity.GetCurrent();
                var pipeSecurity = new PipeSecurity();
                // Only the process's own user SID gets read/write, so clients under other accounts
                // are not granted access.
                pipeSecurity.AddAccessRule(new PipeAccessRule(
                    currentIdentity.User!,
                    PipeAccessRights.ReadWrite,
                    System.Security.AccessControl.AccessControlType.Allow));

                // Only one server instance is allowed, and message mode lets a single read return
                // one client message.
                await using var serverStream = NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous,
                    BufferSize,
                    BufferSize,
                    pipeSecurity);

                // Cancelling during the wait throws OperationCanceledException, which ends the
                // loop below.
                await serverStream.WaitForConnectionAsync(_cancellationTokenSource.Token).ConfigureAwait(false);

                await ProcessClientAsync(serverStream).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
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
            // Only one read is made, so at most BufferSize bytes of a message are taken.
            var bytesRead = await serverStream.ReadAsync(buffer, _cancellationTokenSource.Token).ConfigureAwait(false);
            // A client that connects and closes without writing still produces a message, with
            // empty text.
            var message = bytesRead == 0 ? string.Empty : Encoding.UTF8.GetString(buffer, 0, bytesRead);

            _messenger.SendOnBackgroundThread(new NamedPipeMessage(message));
        }
        catch (Exception ex)
        {
            // Errors here, including cancellation during the read, are swallowed, so the loop goes
            // on and the next wait sees the cancelled token.
            _logger.LogError(ex, "Client processing error");
        }
    }
}
