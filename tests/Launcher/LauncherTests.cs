using System.Diagnostics;
using Xunit;

namespace TordaRen.Tests.Launcher;

public class LauncherTests
{
    [Fact]
    public async Task The_launcher_starts_the_app_written_last_in_a_folder_beneath_it_with_its_arguments()
    {
        // The launcher as installed: TordaRenVPN one folder above the app's, here two app folders.
        var root = Directory.CreateTempSubdirectory("tordaren-launcher-").FullName;
        try
        {
            foreach (var file in new[] { "TordaRenVPN.dll", "TordaRenVPN.runtimeconfig.json", "TordaRen.Build.Variables.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(root, file));
            var older = WriteApp(root, "1.0");
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-1));
            WriteApp(root, "2.0");

            var startInfo = new ProcessStartInfo("dotnet", [Path.Combine(root, "TordaRenVPN.dll"), "tordaren://connect?country=DE", "two words"]);
            using (var launcher = Process.Start(startInfo)!)
            {
                await launcher.WaitForExitAsync();
                Assert.Equal(0, launcher.ExitCode);
            }

            var arguments = Path.Combine(root, "2.0", "arguments");
            for (var i = 0; i < 100 && !File.Exists(arguments); i++)
                await Task.Delay(50);
            Assert.Equal(["tordaren://connect?country=DE", "two words"], await File.ReadAllLinesAsync(arguments));
            Assert.False(File.Exists(Path.Combine(root, "1.0", "arguments")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// A made-up TordaRen.App.exe that writes each argument on a line of "arguments" beside it.
    /// </summary>
    private static string WriteApp(string root, string folder)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(root, folder)).FullName, "TordaRen.App.exe");
        File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/arguments.tmp\"\nmv \"$(dirname \"$0\")/arguments.tmp\" \"$(dirname \"$0\")/arguments\"\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
