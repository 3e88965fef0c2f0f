/*
 * String keys and values for IPC message headers: a request type name, a method name, and the
 * request kinds they can carry.
 */
namespace TordaRen.Rpc.Contract.Constants;

public class IpcRequestNames
{
    public const string TypeMethodCall = "call";

    public const string ServerInformation = "info";
    public const string Event = "event";
    public const string Query = "query";
    public const string Command = "command";

    public const string HeaderTypeName = "type";
    public const string HeaderTypeMethodName = "method";
}
