/*
 * Provides fluent helpers that add allow rules to a PipeSecurity and return that same instance,
 * and converts well-known SID types into SecurityIdentifier objects.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TordaRen.Rpc.Contract.Common.Extensions;

public static class PipeSecurityExtensions 
{
    internal static SecurityIdentifier[] ToSecurityIdentifiers(this WellKnownSidType[] sidTypes)
    {
        return [.. sidTypes.Select(t => new SecurityIdentifier(t, null))];
    }

    public static PipeSecurity WithAllowReadWrite(this PipeSecurity security, params IEnumerable<SecurityIdentifier> identifiers)
    {
        foreach(var identifie in identifiers)
        {
            // Each identifier gets its own ReadWrite allow rule. An empty sequence leaves the
            // security unchanged.
            security.AddAccessRule(new PipeAccessRule(identifie, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        }
        return security;
    }

    public static PipeSecurity With(this PipeSecurity security, PipeAccessRule rule)
    {
        security.AddAccessRule(rule);
        return security;
    }
}
