/*
 * Settings pairing a public pipe name with read-write SIDs, empty by default.
 */
using System.Security.Principal;
using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Server;

public class PipeServerSettings
{
    public PipePublicName ServerNamePublic { get; set; }

    public SecurityIdentifier[] AllowedReadWrite { get; set; } = [];
}
