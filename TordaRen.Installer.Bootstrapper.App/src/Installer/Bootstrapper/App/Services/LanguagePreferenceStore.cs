using TordaRen.Common.Enums;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TordaRen.Installer.Bootstrapper.App.Services
{
    /// <summary>
    /// Reads/writes only the <c>"ApplicationLanguage"</c> key of the host's
    /// <c>%LocalApplicationData%\TordaRenVPN\settings.json</c>, leaving every other key untouched.
    /// Lets the wizard apply the user's last picked language at boot.
    /// </summary>
    internal static class LanguagePreferenceStore
    {
        private const string SettingsFileName = "settings.json";
        private const string LanguageKey = "ApplicationLanguage";

        /// <summary>
        /// The folder name here is what is used at runtime, whatever the summary above says.
        /// </summary>
        public static string SettingsFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TordaRenVPN",
                SettingsFileName);

        /// <returns>Null on success, otherwise a short diagnostic string suitable for an engine log.</returns>
        public static string TrySave(ApplicationLanguage language)
        {
            var path = SettingsFilePath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var root = ReadExisting(path) ?? new JsonObject();
                // Stored as the enum's byte value, matching the byte read in TryLoad; other keys
                // in the object are preserved.
                root[LanguageKey] = JsonValue.Create((byte)language);
                File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                return null;
            }
            catch (Exception e)
            {
                // Any I/O or serialisation error is reported rather than thrown, so saving a
                // language never aborts the wizard.
                return $"{e.GetType().Name}: {e.Message}";
            }
        }

        public static ApplicationLanguage? TryLoad()
        {
            try
            {
                var root = ReadExisting(SettingsFilePath);
                if (root is null) return null;
                if (root[LanguageKey] is not JsonValue jsonValue
                    || !jsonValue.TryGetValue<byte>(out var raw))
                    return null;

                var enumValue = (ApplicationLanguage)raw;
                // Rejects byte values with no matching enum member, such as values written by a
                // build with more languages.
                return Enum.IsDefined(typeof(ApplicationLanguage), enumValue)
                    ? enumValue
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static JsonObject ReadExisting(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                // Valid JSON whose root is not an object also yields null, so TrySave replaces it
                // with a new object.
                return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            }
            catch (JsonException)
            {
                // Existing settings file is not valid JSON; treat as if absent so the caller
                // recreates it cleanly rather than wedging on a parse error.
                return null;
            }
        }
    }
}
