using TordaRen.Build.Variables;
using TordaRen.Wintun.Interop;
using System;
using System.ComponentModel;
using System.Threading;

namespace TordaRen.Wintun;

/// <summary>
/// A wrapper around WintunAdapterHandle
/// </summary>
public sealed class WintunAdapter : IDisposable
{
    /// <summary>
    /// Default tunnel type passed to WintunCreateAdapter when the caller gives none.
    /// </summary>
    private const string DefaultTunnelType = "VPN";
    // Max ring capacity in bytes (64MB)
    // https://git.zx2c4.com/wintun/about/api/wintun.h
    private const uint WintunMaxRingCapacity = 64u * 1024u * 1024u;

    /// <summary>
    /// With a 1 second delay between tries, a fully failing Create blocks about 9 seconds (10
    /// attempts, no sleep after the last).
    /// </summary>
    private const int CreateMaxAttempts = 10;
    private static readonly TimeSpan CreateRetryDelay = TimeSpan.FromSeconds(1);

    private readonly IntPtr _handle;
    private readonly Lock _disposeGate = new();
    private bool _disposed;

    /// <summary>
    /// Gets the Locally Unique Identifier.
    /// </summary>
    public ulong Luid { get; }

    private WintunAdapter(IntPtr handle, ulong luid)
    {
        _handle = handle;
        Luid = luid;
    }

    /// <summary>
    /// Creates a Wintun adapter.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Win32Exception"></exception>
    public static WintunAdapter Create(string name, string tunnelType = DefaultTunnelType, Action<string>? onTransientFailure = null)
    {
        // Holds the last failure so its error code survives into the final exception.
        Win32Exception? last = null;

        for (int attempt = 1; attempt <= CreateMaxAttempts; attempt++)
        {
            IntPtr handle = WintunNativeMethods.WintunCreateAdapter(name, tunnelType, BuildConfig.Ikev2AdapterGuid);
            if (handle != 0)
            {
                // Read immediately so Luid is valid for the adapter's whole lifetime.
                WintunNativeMethods.WintunGetAdapterLUID(handle, out ulong luid);
                return new WintunAdapter(handle, luid);
            }

            // Captures the last Win32 error from WintunCreateAdapter; must run before any other
            // native call overwrites it.
            last = new Win32Exception();

            onTransientFailure?.Invoke(
                $"attempt {attempt}/{CreateMaxAttempts} failed ({last.Message}); retrying");

            // Closes any adapter with the same name left by an earlier run so the next attempt can
            // create it again.
            TryReleaseExisting(name);
            if (attempt < CreateMaxAttempts) Thread.Sleep(CreateRetryDelay);
        }

        // Uses 0 as the error code only if no attempt ran.
        throw new Win32Exception(last?.NativeErrorCode ?? 0,
            $"Creation of Wintun adapter failed after {CreateMaxAttempts} attempts");
    }

    /// <summary>
    /// Releases an adapter left behind by a previous run by opening it and
    /// closing the handle.
    /// </summary>
    /// <returns>Whether an existing adapter was found.</returns>
    public static bool TryReleaseExisting(string name)
    {
        // Best effort: any failure, including a native load error, reports false rather than
        // throwing.
        try
        {
            IntPtr handle = WintunNativeMethods.WintunOpenAdapter(name);
            if (handle == 0) return false;

            WintunNativeMethods.WintunCloseAdapter(handle);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Start Wintun session
    /// </summary>
    /// <exception cref="Win32Exception"></exception>
    public WintunSession StartSession()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Requests the largest ring capacity Wintun accepts.
        IntPtr sessionHandle = WintunNativeMethods.WintunStartSession(_handle, WintunMaxRingCapacity);
        if (sessionHandle == 0)
            throw new Win32Exception("Creation of Wintun session failed");
        IntPtr readWaitEvent = WintunNativeMethods.WintunGetReadWaitEvent(sessionHandle);
        return new WintunSession(sessionHandle, readWaitEvent);
    }

    /// <summary>
    /// Releases all resources used by the current instance.
    /// </summary>
    public void Dispose()
    {
        DoDispose();
        // Prevent GC from cleaning up handle.
        GC.SuppressFinalize(this);
    }

    ~WintunAdapter()
    {
        DoDispose();
    }

    /// <summary>
    /// Shared by Dispose and the finalizer; the gate makes the native close run at most once even
    /// if both race.
    /// </summary>
    private void DoDispose()
    {
        using (_disposeGate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
        }

        // Dispose of the adapter
        // If any Wintun sessions are still alive, they will be shut down gracefully
        // by this call.
        WintunNativeMethods.WintunCloseAdapter(_handle);
    }
}
