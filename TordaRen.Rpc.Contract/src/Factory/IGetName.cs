namespace TordaRen.Rpc.Contract.Factory;

public interface IGetName
{
    string GetNextName();
}
