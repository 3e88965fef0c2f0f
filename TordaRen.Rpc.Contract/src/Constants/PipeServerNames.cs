using TordaRen.Rpc.Contract.Pipes;
using System.IO.Pipes;

namespace TordaRen.Rpc.Contract.Constants;

public class PipeServerNames
{
    // version prefix for pipe names
    public const string WindowsServiceServerCapabilities = "TordaRenService";
    public const string AppServerCapabilities = "TordaRenVPNApp";
    public const string PipesPrefix = @"TordaRenVPN\v1\";

    public static string WindowsServiceServerBaseName => $@"{PipesPrefix}{WindowsServiceServerCapabilities}\Server";
    public static string AppServerBaseName => $@"{PipesPrefix}{AppServerCapabilities}\Server";

    // The names the RPC hosts and clients use for the same two pipes.
    public static string WindowsServiceRpcPipeName => WindowsServiceServerBaseName;
    public static string AppRpcPipeName => AppServerBaseName;

    public static PipePublicName AppServer => new(AppServerBaseName);
    public static PipePublicName ServiceServer => new(WindowsServiceServerBaseName);
}
