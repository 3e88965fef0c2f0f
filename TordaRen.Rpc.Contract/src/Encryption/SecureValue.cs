using System.Security.Cryptography;

namespace TordaRen.Rpc.Contract.Encryption;

/// <summary>
/// Represents sensitive data (such as a password or key) in a protected form.
/// </summary>
/// <remarks>
/// <para>
/// The value is protected with DPAPI (<see cref="System.Security.Cryptography.ProtectedData"/>) using a random entropy.
/// </para>
/// <para>
/// A single <see cref="SecureValue"/> instance owns a protected copy of the supplied bytes. The caller is still responsible
/// for zeroing or disposing the source array that was passed in.
/// </para>
/// </remarks>
public class SecureValue : IDisposable
{
    /// <summary>
    ///     The entropy (salt) used when DPAPI protects the value.
    /// </summary>
    private readonly byte[] _entropy;

    /// <summary>
    ///     The data protection scope used when the value was protected.
    /// </summary>
    private readonly DataProtectionScope _scope;

    /// <summary>
    ///     The protected representation of the sensitive value.
    /// </summary>
    private readonly byte[] _secret;

    /// <summary>
    /// The source array is only read here; CreateAndDisposeSource is the variant that wipes it.
    /// </summary>
    protected SecureValue(byte[] value, DataProtectionScope dpScope = DataProtectionScope.CurrentUser)
    {
        // Length is the plaintext size; the protected blob in _secret is longer, so its length
        // cannot stand in for this.
        Length = value.Length;
        _scope = dpScope;
        // A new 16-byte entropy per instance, so the same plaintext protected twice gives
        // different blobs; unprotecting needs this exact entropy.
        _entropy = Guid.NewGuid().ToByteArray();
        _secret = ProtectedData.Protect(value, _entropy, dpScope);
    }

    /// <summary>
    ///     Gets the length of the sensitive data in bytes.
    /// </summary>
    public int Length { get; }

    /// <summary>
    ///     Gets a value indicating whether this instance has been disposed.
    /// </summary>
    public bool Disposed { get; private set; }

    /// <summary>
    /// Disposes the sensitive value, zeroing the protected data and its entropy.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }


    /// <summary>
    /// Unprotects the sensitive value into a SecureByteArray.
    /// The caller owns the returned buffer and is responsible for disposing it.
    /// </summary>
    /// <exception cref="ObjectDisposedException">
    ///     Thrown when the <see cref="SecureValue" /> has been disposed.
    /// </exception>
    public SecureByteArray GetSecureByteArray(bool lockMemory = true)
    {
        // After disposal both arrays hold zeros, so this check has to come before any attempt to
        // unprotect them.
        if (Disposed) throw new ObjectDisposedException(nameof(SecureValue));

        return new SecureByteArray(_secret, _entropy, _scope, lockMemory);
    }

    /// <summary>
    /// Creates a new <see cref="SecureValue"/> and zeroes the source array afterwards.
    /// Use <see cref="Create"/> instead when the source array must stay intact (e.g. the caller re-uses it).
    /// </summary>
    /// <param name="value">The sensitive data to protect. This buffer is zeroed before the method returns.</param>
    /// <param name="scope">The DPAPI scope.</param>
    public static SecureValue CreateAndDisposeSource(
        byte[] value,
        DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        try
        {
            return Create(value, scope);
        }
        finally
        {
            // Runs even when protection throws, so the plaintext is wiped on failure too.
            SecureByteArray.Zero(value);
        }
    }

    /// <summary>
    /// Non destructive version of <see cref="CreateAndDisposeSource"/>
    /// that leaves the source array untouched
    /// </summary>
    public static SecureValue Create(byte[] value, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        return new SecureValue(value, scope);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (Disposed) return;

        // Only an explicit Dispose zeroes the arrays; the finalizer path just marks the instance
        // disposed.
        if (disposing)
        {
            SecureByteArray.Zero(_entropy);
            SecureByteArray.Zero(_secret);
        }

        // Set last, so a second Dispose returns at the guard above without repeating work.
        Disposed = true;
    }

    ~SecureValue()
    {
        Dispose(false);
    }
}
