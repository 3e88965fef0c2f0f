/*
 * Creates asynchronous, byte-mode, two-way named pipe servers wrapped in PipeServerStream, with an
 * ACL that WithAllowReadWrite builds from the SIDs given to the constructor. The private variant
 * allows a single server instance. The public variant allows unlimited instances and adds a rule
 * that lets the current user create new ones. When the process token has no user SID, LocalSystem
 * gets that right instead.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Factory;

class AccessControlledCreateServerStream(SecurityIdentifier[] allowedReadWrite)
    : ICreateServerStream
{
    /// <summary>
    /// With at most one instance, no second server can be created under the same name while this
    /// one exists; both buffers are 256 bytes.
    /// </summary>
    public PipeServerStream CreatePrivate(string name) => new PipeServerStream(
        NamedPipeServerStreamAcl.Create(
            name,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            256,
            256,
            new PipeSecurity().WithAllowReadWrite(allowedReadWrite)));

    public PipeServerStream CreatePublic(string name)
    {
        var security = new PipeSecurity().WithAllowReadWrite(allowedReadWrite);

        var singleUser = WindowsIdentity.GetCurrent().User;
        if (singleUser == null)
        {
            singleUser = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        }
        // Windows requires CreateNewInstance to create further instances of an existing pipe name,
        // so without this rule the unlimited limit below could not be used.
        var rule = new PipeAccessRule(
            singleUser,
            PipeAccessRights.CreateNewInstance,
            AccessControlType.Allow);

        PipeSecurity public_security = security.With(rule);

        return new PipeServerStream(
            NamedPipeServerStreamAcl.Create(
                name,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, // -1 = unlimited server instances
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                256,
                256,
                public_security));
    }
}
