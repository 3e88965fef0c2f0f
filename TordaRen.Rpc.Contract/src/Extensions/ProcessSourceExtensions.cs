/*
 * Turns process ids into a ProcessSource of id and executable path, returning failures as Result
 * errors. It also computes the SHA-256 hash of an executable's signing certificate for trust
 * checks.
 */
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Pipes;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TordaRen.Rpc.Contract.Extensions;

public static class ProcessSourceExtensions
{
    internal static Result<ProcessSource, Exception> GetSource(this int processId)
    {
        Exception? exception = null;
        // The Process object is disposed when this method returns; only the id and path survive in
        // ProcessSource.
        using var proc = GetProcessById(processId)
            .Unwrap(ex =>
            {
                exception = ex;
                return null;
            });

        return proc != null ? proc.GetSource() : exception!;
    }

    internal static Result<ProcessSource, Exception> GetSource(this Process proc)
    {
        try
        {
            // Reading MainModule can throw, for example on processes the caller may not inspect.
            // The exception becomes the error result.
            var fileName = proc.MainModule?.FileName;
            return fileName == null ? new Exception("Null FileName") : new ProcessSource(proc.Id, fileName);
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    /// <summary>
    /// A bit of paranoya, but way better than just using ExecutablePath.
    /// </summary>
    public static byte[] GetCertHash(this ProcessSource proc)
    {
        return GetCertHash(proc.FileFullPath.ToLowerInvariant());
    }

    /// <summary>
    /// A bit of paranoya, but way better than just using ExecutablePath.
    /// </summary>
    public static byte[] GetCertHash(this string fileFullPath)
    {
        // The hash identifies the signing certificate, not the file, so every executable signed
        // with one certificate gives the same bytes.
        using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(fileFullPath);
        return cert.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
    }

    internal static Result<Process, Exception> GetProcessById(this int processId)
    {
        try
        {
            return Process.GetProcessById(processId);
        }
        catch (Exception e)
        {
            return e;
        }
    }
}
