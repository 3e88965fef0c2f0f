using Microsoft.Extensions.Logging.Abstractions;
using TordaRen.Core.Settings.Json;
using Xunit;

namespace TordaRen.Tests.Core;

public class JsonFileSettingStorageTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "tordaren-settings-" + Guid.NewGuid().ToString("N"));
    private string FileName => Path.Combine(_folder, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Values_set_are_saved_and_read_back_by_a_new_storage_after_loading()
    {
        using (var storage = new JsonFileSettingStorage(FileName, NullLogger<JsonFileSettingStorage>.Instance))
        {
            await storage.LoadSettings();
            storage.Set("KillSwitchEnabled", true);
            storage.Set("Servers", new[] { "de-fra", "nl-ams" });
            await WaitUntil(() => FileText().Contains("nl-ams"));
        }

        using var reloaded = new JsonFileSettingStorage(FileName, NullLogger<JsonFileSettingStorage>.Instance);
        await reloaded.LoadSettings();
        Assert.True(reloaded.Get<bool>("KillSwitchEnabled"));
        Assert.Equal(["de-fra", "nl-ams"], reloaded.Get<string[]>("Servers"));
        Assert.Null(reloaded.Get<string>("Missing"));
    }

    [Fact]
    public async Task Setting_the_default_value_removes_the_key_from_the_file()
    {
        using var storage = new JsonFileSettingStorage(FileName, NullLogger<JsonFileSettingStorage>.Instance);
        await storage.LoadSettings();
        storage.Set("Email", "user@example.com");
        await WaitUntil(() => FileText().Contains("Email"));

        storage.Set<string?>("Email", null);
        await WaitUntil(() => !FileText().Contains("Email"));
        Assert.Null(storage.Get<string>("Email"));
    }

    [Fact]
    public async Task A_value_set_just_before_the_storage_is_disposed_is_in_the_file_once_dispose_returns()
    {
        var storage = new JsonFileSettingStorage(FileName, NullLogger<JsonFileSettingStorage>.Instance);
        await storage.LoadSettings();
        storage.Set("Email", "first@example.com");
        storage.Set("Email", "last@example.com");
        storage.Dispose();

        Assert.Contains("last@example.com", FileText());
    }

    [Fact]
    public async Task A_corrupt_file_loads_as_empty_settings()
    {
        Directory.CreateDirectory(_folder);
        await File.WriteAllTextAsync(FileName, "{ not json");
        using var storage = new JsonFileSettingStorage(FileName, NullLogger<JsonFileSettingStorage>.Instance);
        await storage.LoadSettings();
        Assert.False(storage.Get<bool>("KillSwitchEnabled"));
    }

    [Fact]
    public void Use_before_loading_is_refused()
    {
        using var storage = new JsonFileSettingStorage(FileName, NullLogger<JsonFileSettingStorage>.Instance);
        Assert.ThrowsAny<Exception>(() => storage.Get<bool>("KillSwitchEnabled"));
        Assert.ThrowsAny<Exception>(() => storage.Set("KillSwitchEnabled", true));
    }

    /// <summary>
    /// Reads while the storage may be writing; the test project turns file locking off, so polling
    /// never makes the storage's own save fail.
    /// </summary>
    private string FileText()
    {
        using var stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !SafeCheck(condition); i++)
            await Task.Delay(20);
        Assert.True(SafeCheck(condition));
    }

    private static bool SafeCheck(Func<bool> condition)
    {
        try { return condition(); }
        catch (IOException) { return false; }
    }
}
