/*
 * Decides which foreign processes may use the pipes and keeps one derived shared key per trusted
 * process id. Trust rests on the SHA-256 hash of the certificate that signed a process's
 * executable. TryUntrustOrContinue checks that hash, TryTrust then derives and stores the key, and
 * WithSharedKey lends the key out.
 */
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;

namespace TordaRen.Rpc.Contract.Encryption;

public class KeyStorage : IKeyStorage
{
    private readonly ICertificateHashStorage _certStorage;

    /// <summary>
    /// An entry here is what IsTrusted counts as trusted.
    /// </summary>
    private readonly ConcurrentDictionary<int, SecureValue> _keyStorage = new();

    // we log every pipe access, only 1st attempt for every process.
    private readonly ConcurrentDictionary<int, ProcessLogInfo> _knownProcesses = new();

    /// <summary>
    /// Generated once per instance. Its public key is what GetLocalPublicKey hands to peers, and
    /// its private half is used in every key derivation.
    /// </summary>
    private readonly SecureKeyPair _localKeyPair = new();

    // stores and widens the untrust timeout if re-tried again and again
    private readonly ConcurrentExpiringBag<int> _untrusted = new(new GrowingTimeSpan<int>(
        initial: PipeStreamConfig.UntrustTimeoutInitial,
        increment: PipeStreamConfig.UntrustTimeoutIncrement,
        max: PipeStreamConfig.UntrustTimeoutMax)
    );

    /// <summary>
    /// Accepts the host's own certificate hash, so peers signed with that certificate pass, and
    /// stores a key for the host's own id. Throws InvalidOperationException when the host
    /// executable path cannot be read.
    /// </summary>
    public KeyStorage(ICertificateHashStorage certStorage)
    {
        _certStorage = certStorage;
        using var proc = Process.GetCurrentProcess();
        var procSourceResult = proc.GetSource();
        var localProcSource = procSourceResult
            .Unwrap(static ex => throw new InvalidOperationException("'SecureKeyStorage' with no valid host process. Unusual Environment.", ex));
        LocalProcessInfo = localProcSource.ToLogInfo();
        var hash = localProcSource.GetCertHash();
        _certStorage.Add(hash);
        _keyStorage.TryAdd(localProcSource.Id, _localKeyPair.GetSharedKey(_localKeyPair.PublicKey, []));
    }

    public ProcessLogInfo LocalProcessInfo { get; }

    public HashSet<byte[]> TrustedCertHashes => _certStorage.Hashes;

    public byte[] GetLocalPublicKey()
    {
        return _localKeyPair.PublicKey;
    }

    /// <summary>
    /// Only a certificate mismatch puts the id in the untrusted bag. Access-denied or unreadable
    /// processes are refused without being recorded.
    /// </summary>
    public bool TryUntrustOrContinue(int foreignProcessId)
    {
        if (IsUntrusted(foreignProcessId)) return false;
        if (IsTrusted(foreignProcessId)) return true;

        var isAccessDenied = false;

        var foreignSource = foreignProcessId.GetSource()
            .Unwrap(ex =>
            {
                isAccessDenied = ex.IsAccessDenied();
                return null;
            });

        // if we can't check the certificate, do not trust
        if (isAccessDenied) return false;
        if (foreignSource == null) return false;

        // TryAdd keeps the log info from the first time a process was seen.
        _knownProcesses.TryAdd(foreignProcessId, foreignSource.ToLogInfo());
        var certHash = foreignSource.GetCertHash();

        if (_certStorage.Contains(certHash)) return true;

        _untrusted.TryAdd(foreignProcessId);
        return false;
    }

    public bool TryTrust(int foreignProcessId, SecurityIdentifier? foreignOwnerGroup, byte[] foreignPublicKey, byte[] salt)
    {
        // In this branch the result is TryAdd's, so it is false when the id already holds a key.
        if (foreignOwnerGroup?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true)
        {
            // skip trust check only when foreign process runs as LocalSystem
            // LocalSystem already has full access to all processes on the machine,
            // so additional trust verification adds no security value
            return _keyStorage.TryAdd(foreignProcessId, _localKeyPair.GetSharedKey(foreignPublicKey, salt));
        }

        // Any length other than 64 bytes makes GetSharedKey throw.
        if (!TryUntrustOrContinue(foreignProcessId) || foreignPublicKey.Length == 0) return false;

        // An existing key for the id still counts as success; that earlier key is kept.
        return _keyStorage.TryAdd(foreignProcessId, _localKeyPair.GetSharedKey(foreignPublicKey, salt))
            || _keyStorage.ContainsKey(foreignProcessId);
    }

    public ProcessLogInfo? TryGetLogInfo(int foreignProcessId)
    {
        _knownProcesses.TryGetValue(foreignProcessId, out var info);
        return info;
    }

    /// <summary>
    /// Returns default when the id holds no key. The decrypted key is wiped when useKey returns, so
    /// useKey must not keep the array.
    /// </summary>
    public T WithSharedKey<T>(int foreignProcessId, Func<SecureByteArray, T> useKey)
    {
        if (!_keyStorage.TryGetValue(foreignProcessId, out var sharedKeyValue)) return default!;

        var sharedKey = sharedKeyValue.GetSecureByteArray();
        try
        {
            return useKey(sharedKey);
        }
        finally
        {
            sharedKey?.Dispose();
        }
    }

    public bool IsTrusted(int foreignProcessId)
    {
        return _keyStorage.ContainsKey(foreignProcessId);
    }

    public bool IsUntrusted(int foreignProcessId)
    {
        return _untrusted.Contains(foreignProcessId);
    }
}
