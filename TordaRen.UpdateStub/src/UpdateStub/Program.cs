using TordaRen.Build.Variables;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Windows.Threading;

namespace TordaRen.UpdateStub;

public class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Exit code 1 unless exactly one argument was given.
        if (!TryParseArgs(args, out var callbackPath))
            return 1;

        var app = new App();
        app.InitializeComponent();

        var viewModel = new MainWindowViewModel(callbackPath);

        // Started before the window so connecting overlaps UI startup.
        var pipeClientThread = RunPipeClient(viewModel);

        var window = new MainWindow
        {
            DataContext = viewModel,
        };
        // Blocks until Shutdown; its exit code becomes the process exit code.
        return app.Run(window);
    }

    private static bool TryParseArgs(
        string[] args,
        [NotNullWhen(true)] out string? callbackPath
    )
    {
        callbackPath = null;
        var found = false;

        foreach (var arg in args)
        {
            // the stub expects one argument which is a file path to the filename of the executable to run
            // when the update is done. we should have no more than one argument, and if we do, abort
            if (found)
                return false;

            callbackPath = arg;
            found = true;
        }

        // the stub only takes one argument, that is the callback path, if we have this argument then
        // we can stop here. if we don't, then abort
        return found;
    }

    private static async Task RunPipeClient(MainWindowViewModel vm)
    {
        await using NamedPipeClientStream client = new(
            ".",
            BuildConfig.ProgressTrackingPipeName,
            PipeDirection.In,
            PipeOptions.Asynchronous
        );

        // Waits with no timeout; ConfigureAwait(false) keeps the read loop off the UI thread.
        await client.ConnectAsync().ConfigureAwait(false);

        using BinaryReader reader = new(client);
        // Each message is one little-endian 4-byte Int32 percentage.
        while (client.IsConnected)
            vm.Progress = reader.ReadInt32();
    }
}
