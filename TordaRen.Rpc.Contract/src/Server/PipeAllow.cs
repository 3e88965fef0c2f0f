/*
 * Supplies the security identifiers allowed to read and write the pipe: the configured ones, or
 * authenticated users and local system when none are configured.
 */
using System.Security.Principal;
using TordaRen.Rpc.Contract.Common;

namespace TordaRen.Rpc.Contract.Server;

public sealed class PipeAllow(SecurityIdentifier[] allowedReadWrite) : IPipeAllow
{
    private readonly WellKnownSidType[] _defaultReadWrite =
    [
        WellKnownSidType.AuthenticatedUserSid,
        WellKnownSidType.LocalSystemSid,
    ];

    private SecurityIdentifier[]? _allowedReadWriteNotEmpty;

    public SecurityIdentifier[] GetAllowedReadWrite()
    {
        // Computed on the first call and reused afterwards.
        return _allowedReadWriteNotEmpty ??=
            allowedReadWrite.Length > 0
                ? allowedReadWrite
                : _defaultReadWrite.ToSecurityIdentifiers();
    }
}
