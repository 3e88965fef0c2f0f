using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.Update;

/// <summary>
/// Helpers for the downloaded update file: resolving its download path, verifying its SHA-512 checksum and deleting it.
/// </summary>
internal static class UpdateFile
{
	private const string TempDirectoryName = "TordaRenVPN-Update";

	/// <summary>
	/// Resolves the download location under the OS temp directory, keeping the release path below /releases/windows.
	/// </summary>
	public static string ResolveDownloadPath(Uri downloadUri)
	{
		// combine the temp directory with the path of the file we would install/update with (.msi/.exe/.msix) aka downloadUri.LocalPath
		var root = Path.Combine(Path.GetTempPath(), TempDirectoryName);
		// Holds the decoded path, so escaped characters in the URI come back unescaped.
		var localPath = downloadUri.LocalPath; // leading '/'
		const string prefix = "/releases/windows";
		// Ordinal-ignoring default StartsWith is culture-sensitive; the prefix is removed only at
		// the start, e.g. "/releases/windows/x/setup.exe" becomes "\x\setup.exe" under the update
		// temp folder.
		if (localPath.StartsWith(prefix)) localPath = localPath[prefix.Length..];
		return root + localPath.Replace('/', '\\');
	}

	/// <summary>
	/// Async/Task. the file could be several MB. Hashes through the FileStream instead of File.ReadAllBytes (that kills the UI thread at the bigger file size)
	/// </summary>
	[ExcludeFromCodeCoverage(Justification = "uses original usings not injectable")]
	public static async Task<bool> MatchesChecksumAsync(string filePath, string expectedSha512)
	{
		await using var fileStream = File.OpenRead(filePath);
		// ToHexString gives uppercase hex, so the comparison ignores case to accept a lowercase
		// expected checksum.
		var hash = Convert.ToHexString(await SHA512.HashDataAsync(fileStream));
		return hash.Equals(expectedSha512, StringComparison.InvariantCultureIgnoreCase);
	}

	public static void TryDelete(string path, ILogger logger)
	{
		try
		{
			// Deletion failures are logged and swallowed so cleanup never replaces the error that
			// triggered it.
			if (File.Exists(path)) File.Delete(path);
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "Failed to delete stale update file {Path}", path);
		}
	}
}
