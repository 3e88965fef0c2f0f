/*
 * Keeps settings in memory as a concurrent key/value dictionary backed by a JSON file, and writes
 * the whole dictionary back from a background loop. LoadSettings must run first, because it fills
 * the dictionary and starts the save loop. Each change made through Set signals a semaphore whose
 * maximum count is one, so changes made while a save is pending fold into that one save. Dispose
 * stops the loop and writes any save still pending.
 */
using TordaRen.Common.Extensions;
using TordaRen.Core.Interfaces.Settings;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace TordaRen.Core.Settings.Json;

public sealed class JsonFileSettingStorage(
    string fileName,
    ILogger<JsonFileSettingStorage> logger
) : ISettingsStorage, IDisposable
{
    /// <summary>
    /// Starts at zero so the loop waits for a first change; the maximum of one caps pending saves
    /// at one.
    /// </summary>
    private readonly SemaphoreSlim _saveSettingsSemaphore = new(0, 1);
    private readonly CancellationTokenSource _saveSettingSpinnerCts = new();
    private Task _saveSettingSpinner = Task.CompletedTask;
    
    /// <summary>
    /// Null until LoadSettings runs, and Get and Set depend on it.
    /// </summary>
    private ConcurrentDictionary<string, object> _settingsDictionary;

    public async Task LoadSettings()
    {
        if (File.Exists(fileName))
        {
            try
            {
                await using var settingsFileStream = File.OpenRead(fileName);
                // Values read from JSON come back as JsonElement and are converted lazily by Get;
                // a file holding JSON null gives an empty dictionary.
                _settingsDictionary = await JsonSerializer.DeserializeAsync<ConcurrentDictionary<string, object>>(settingsFileStream) ?? [];
            }
            catch (Exception e)
            {
                // An unreadable or corrupt file yields empty settings, and the file stays as is
                // until the next save overwrites it.
                logger.LogError(e, "Failed to load settings from the file");
                _settingsDictionary = [];
            }
        }
        else
        {
            // On first run, creates the folder and a file holding an empty JSON object.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
            await File.WriteAllTextAsync(fileName, "{}");
            _settingsDictionary = [];
        }
        
        _saveSettingSpinner = SpinSaveSettings().SafeIgnore(logger);
    }

    public T? Get<T>(string key)
    {
        if (!_settingsDictionary.TryGetValue(key, out var value))
            return default;

        // A raw JsonElement from the file is converted to T once and replaced by the result, so
        // later reads take the cast below.
        if (value is JsonElement element)
        {
            try
            {
                // Deserialize on the fly
                var convertedValue = element.Deserialize<T>();

                // Update the cache so we don't deserialize next time
                _settingsDictionary[key] = convertedValue!; 
                return convertedValue;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to deserialize settings section {SettingKey} to object of type {SettingsObjectType}", key, typeof(T));
                return default;
            }
        }

        // Values already converted or set directly are cast, so T must match the stored type.
        return (T)value;
    }

    public void Set<T>(string key, T value)
    {
        // Setting the type's default removes the key: Set("x", 0) with an int drops "x", and
        // Get<int>("x") then returns 0 anyway. Removing an absent key triggers no save.
        if (EqualityComparer<T>.Default.Equals(value, default))
        {
            if (_settingsDictionary.TryRemove(key, out _))
            {
                _saveSettingsSemaphore.ReleaseIfNecessary(1);
            }
        }
        else
        {
            _settingsDictionary.AddOrUpdate(key, value, (_, _) => value);
            _saveSettingsSemaphore.ReleaseIfNecessary(1);
        }
    }

    private async Task SpinSaveSettings()
    {
        while (_saveSettingSpinnerCts.Token.IsCancellationRequested is false)
        {
            // Cancellation during this wait throws OperationCanceledException, which ends the
            // loop.
            await _saveSettingsSemaphore.WaitAsync(_saveSettingSpinnerCts.Token)
                .ConfigureAwait(false);
            
            try
            {
                // FileMode.Create truncates, so each save writes the full current dictionary.
                await using var settingsFileStream = File.Open(fileName, FileMode.Create, FileAccess.Write);
                await JsonSerializer.SerializeAsync(settingsFileStream, _settingsDictionary).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A failed save is logged and the loop waits for the next change; nothing retries
                // it.
                logger.LogError(e, "Failed to save settings to the file");
            }
        }
    }
    
    public void Dispose()
    {
        _saveSettingSpinnerCts.Cancel();
        // The loop first finishes a save it was already woken for; WaitAny does not throw for the
        // cancelled loop.
        Task.WaitAny(_saveSettingSpinner);
        // Writes a save that was still pending when the loop stopped.
        if (_saveSettingsSemaphore.Wait(0))
        {
            try
            {
                using var settingsFileStream = File.Open(fileName, FileMode.Create, FileAccess.Write);
                JsonSerializer.Serialize(settingsFileStream, _settingsDictionary);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to save settings to the file");
            }
        }
        _saveSettingSpinnerCts.Dispose();
        _saveSettingsSemaphore.Dispose();
    }
}
