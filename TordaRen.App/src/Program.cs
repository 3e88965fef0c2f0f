/*
 * Custom entry point that keeps one running instance through a named mutex. The first process
 * records its first argument and runs App until it returns, then releases the mutex. Any later
 * process sends its space-joined arguments over a named pipe and exits with 0.
 */
using System.IO.Pipes;
using System.Text;

namespace TordaRen.App;

public static class Program
{
    private const string SingleInstanceMutexName = "34db3375-e103-4f17-a23e-b211a2e127c6";
    
    private static Mutex? _singleInstanceMutex;
    
    /// <summary>
    /// First command-line argument, set before App is constructed; stays null when there are no
    /// arguments.
    /// </summary>
    internal static string? PendingStartupArgument { get; private set; }

    [STAThread]
    private static int Main(string[] args)
        => MainAsync(args).GetAwaiter().GetResult();

    private static async Task<int> MainAsync(string[] args)
    {
        // Arguments are joined with single spaces, e.g. ["--a", "b"] becomes "--a b".
        if (!await InitializeAsFirstInstance(SingleInstanceMutexName, string.Join(' ', args)))
            return 0;
            
        if (args != null && args.Length >= 1)
        {
            string requestStartApp = args[0];
            PendingStartupArgument = requestStartApp;
        }
        
        try
        {
            App app = new App();
            app.InitializeComponent();
            return app.Run();
        }
        finally
        {
            _singleInstanceMutex!.Dispose();
        }
    }

    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_singleInstanceMutex))]
    private static async Task<bool> InitializeAsFirstInstance(string uniqueName, string args)
    {
        // Requests initial ownership; firstInstance is false when another process already created
        // the mutex.
        _singleInstanceMutex = new Mutex(true, uniqueName, out bool firstInstance);

        if (!firstInstance)
        {
            await SendMessageAsync(args);
        }

        return firstInstance;
    }
    
    private static async Task SendMessageAsync(string message)
    {
        using NamedPipeClientStream clientStream = new NamedPipeClientStream(".", "SingleInstanceTordaRenVPNPipe",
            PipeDirection.InOut, PipeOptions.Asynchronous);
        // Times out after 5000 ms with TimeoutException if no server accepts, and that exception
        // escapes Main.
        await clientStream.ConnectAsync(5000);
        
        // Sent as raw UTF-8 with no length prefix; the end of the message is marked only by the
        // pipe closing on disposal.
        byte[] messageBytes = Encoding.UTF8.GetBytes(message);
        await clientStream.WriteAsync(messageBytes);
    }
}
