namespace TordaRen.Infrastructure.Services.Application;

public sealed partial class NamedPipeServer
{
    /// <summary>
    /// The pipe a second instance of the app (Program.SendMessageAsync) writes its arguments to.
    /// </summary>
    private const string PipeName = "SingleInstanceTordaRenVPNPipe";

    private const int BufferSize = 4096;
}
