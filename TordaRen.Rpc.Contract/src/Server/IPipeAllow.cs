using System.Security.Principal;

namespace TordaRen.Rpc.Contract.Server;

public interface IPipeAllow
{
    SecurityIdentifier[] GetAllowedReadWrite();
}
