using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.Update;

/// <summary>
/// Streams the installer/msix to disk, enforcing a bounded inactivity timeout so a server
/// that goes away mid-transfer can't leave user stuck at "downloading", publishing progress and status
/// via the messenger. The in-flight download CTS lives here so Cancel can abort it.
/// </summary>
public sealed class UpdateDownloader
(
	IMessenger messenger,
	ILogger<UpdateDownloader> logger
)
{
	private const int DownloadBufferSize = 128 * 1024;
	private const long DownloadProgressReportInterval = 1024 * 1024;

	/// <remarks>
	/// Refreshed on every buffer read, so a slow but steady link still succeeds as long as bytes keep coming — only a 60s gap with no data bytes aborts.
	/// </remarks>
	private static readonly TimeSpan DownloadStallTimeout = TimeSpan.FromSeconds(60);

	/// <remarks>
	/// 'volatile' because Cancel runs on the messenger thread while download runs on the checker task, so the in-flight token has to cross threads.
	/// </remarks>
	private volatile CancellationTokenSource? _downloadCts;

	/// <summary>
	/// Runs on the messenger thread; with no download in flight _downloadCts is null and this does
	/// nothing.
	/// </summary>
	[ExcludeFromCodeCoverage(Justification = "needs a live httpclient and a file on disk")]
	public void Cancel()
	{
		try
		{
			_downloadCts?.Cancel();
		}
		catch (ObjectDisposedException)
		{
			// the download finished and disposed its CTS between the read and the cancel, nothing left to abort
		}
	}

	public async Task<bool> DownloadAsync(HttpClient updateClient, Uri uri, string savePath, Version version)
	{
		PublishStatus(UpdateStatus.Downloading, version);

		using var downloadCts = new CancellationTokenSource();
		// Published only after creation, so Cancel sees either null or a live source for this
		// download.
		_downloadCts = downloadCts;

		try
		{
			// ResponseHeadersRead returns once the headers arrive, so the body is streamed under
			// the stall timeout instead of buffered whole.
			using var downloadFileResponse = await updateClient
				.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, downloadCts.Token);

			downloadFileResponse.EnsureSuccessStatusCode();
			// Null when the server sends no Content-Length; it is passed on as is in the progress
			// messages.
			var totalBytes = downloadFileResponse.Content.Headers.ContentLength;

			await using var downloadStream = await downloadFileResponse.Content
				.ReadAsStreamAsync(downloadCts.Token);
			// FileMode.Create truncates any leftover file from an earlier attempt at the same
			// path.
			await using var downloadDestinationFileStream = new FileStream(savePath, FileMode.Create,
				FileAccess.Write, FileShare.None, DownloadBufferSize,
				useAsync: true);
			await CopyWithStallTimeoutAsync(downloadStream, downloadDestinationFileStream, totalBytes,
				downloadCts.Token);
			return true;
		}
		// only our own CTS being cancelled means a user-initiated Cancel; the HttpClient timeout and the stall timeout land in the error branch
		catch (OperationCanceledException) when (downloadCts.IsCancellationRequested)
		{
			logger.LogInformation("Update download cancelled by user");
			// A partial file is deleted on both failure paths so no truncated installer is left on
			// disk.
			UpdateFile.TryDelete(savePath, logger);
			PublishStatus(UpdateStatus.UpdateAvailable);
			return false;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error while downloading update file");
			UpdateFile.TryDelete(savePath, logger);
			PublishStatus(UpdateStatus.DownloadFailed);
			return false;
		}
		finally
		{
			// Cleared before the using disposes downloadCts; a Cancel that already read the field
			// is covered by the ObjectDisposedException catch.
			_downloadCts = null;
		}
	}

	private async Task CopyWithStallTimeoutAsync(Stream source, Stream destination, long? totalBytes,
		CancellationToken cancellationToken)
	{
		var buffer = new byte[DownloadBufferSize];
		long received = 0, lastReported = 0;
		while (true)
		{
			// timeout covers a single read, so the clock restarts as each buffer arrives (a real, bounded inactivity timeout rather than an all-or-nothing whole-download cap)
			using var stallCts = new CancellationTokenSource(DownloadStallTimeout);
			using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(stallCts.Token, cancellationToken);

			var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), linkedCts.Token);
			if (read == 0) break;
			// The write shares the stall token, so a write blocked for 60s aborts the download as
			// well.
			await destination.WriteAsync(buffer.AsMemory(0, read), linkedCts.Token);
			received += read;
			// Reports roughly every 1 MiB; with 128 KiB reads that is every eighth full read.
			if (received - lastReported < DownloadProgressReportInterval) continue;
			lastReported = received;
			messenger.SendOnBackgroundThread(new UpdateDownloadProgressMessage(received, totalBytes));
		}

		// final progress after loop exit: publish the last partial progress tick, when the remainder of the file stayed under the reporting interval
		messenger.SendOnBackgroundThread(new UpdateDownloadProgressMessage(received, totalBytes));
	}

	private void PublishStatus(UpdateStatus status, Version? version = null) =>
		messenger.SendOnBackgroundThread(new UpdateStateChangedMessage(status, version, isUpdateRequired: false, changelog: null));
}
