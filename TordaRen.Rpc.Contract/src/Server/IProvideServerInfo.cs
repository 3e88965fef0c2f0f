using TordaRen.Rpc.Contract.Data;

namespace TordaRen.Rpc.Contract.Server;

public interface IProvideServerInfo
{
    TypeSetInformation GetInformation();
}
