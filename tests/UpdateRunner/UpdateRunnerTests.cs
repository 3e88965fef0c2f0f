using System.Security.Cryptography;
using Xunit;

namespace TordaRen.Tests.UpdateRunner;

public class UpdateRunnerTests
{
    /// <summary>
    /// An "installer" that records its arguments and exits with 42.
    /// </summary>
    private static string WriteInstaller(string argumentsFile)
    {
        var path = Path.Combine(Path.GetTempPath(), $"tordaren-installer-{Guid.NewGuid():N}.sh");
        File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" > '{argumentsFile}'\nexit 42\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void The_runner_starts_the_installer_quietly_as_an_app_update_only_when_its_SHA512_matches()
    {
        var argumentsFile = Path.GetTempFileName();
        var installer = WriteInstaller(argumentsFile);
        try
        {
            var checksum = Convert.ToHexString(SHA512.HashData(File.ReadAllBytes(installer)));

            Assert.Equal(13, TordaRen.UpdateRunner.Program.Main([installer, new string('0', 128)]));
            Assert.Equal(string.Empty, File.ReadAllText(argumentsFile));

            Assert.Equal(42, TordaRen.UpdateRunner.Program.Main([installer, checksum]));
            Assert.Equal("-quiet -appupdate", File.ReadAllText(argumentsFile).Trim());

            Assert.Equal(160, TordaRen.UpdateRunner.Program.Main([]));
        }
        finally
        {
            File.Delete(installer);
            File.Delete(argumentsFile);
        }
    }
}
