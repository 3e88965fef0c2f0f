using TordaRen.Common.Enums;
using TordaRen.Common.Metadata;
using System.Collections.Frozen;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Entities.Update;

[JsonConverter(typeof(ChangelogEntry.JsonConverter))]
public sealed class ChangelogEntry
{
    /// <summary>
    /// Always holds at least one value; the public constructor stores the None default.
    /// </summary>
    private readonly Dictionary<ApplicationLanguage, string> _values;

    public ChangelogEntry(string defaultValue)
    {
        _values = new Dictionary<ApplicationLanguage, string>
        {
            [ApplicationLanguage.None] = defaultValue,
        };
    }

    private ChangelogEntry(Dictionary<ApplicationLanguage, string> values)
    {
        _values = values;
    }

    /// <summary>
    /// Picks the translation for the process default UI culture; when none matches, the None text
    /// is returned.
    /// </summary>
    public override string ToString()
    {
        foreach (var language in Enum.GetNames<ApplicationLanguage>())
        {
            var field = typeof(ApplicationLanguage).GetField(language)!;
            // Requires a LanguageCultureAttribute on every ApplicationLanguage member, otherwise
            // this throws.
            if (field.GetCustomAttribute<LanguageCultureAttribute>()!.Culture.Equals(CultureInfo.DefaultThreadCurrentUICulture))
            {
                return ToString((ApplicationLanguage)field.GetValue(null)!);
            }
        }

        // Falls back to the None text, or to any stored text for entries without a None key.
        return ToString(ApplicationLanguage.None);
    }

    public string ToString(ApplicationLanguage language)
    {
        if (_values.TryGetValue(language, out var value))
        {
            return value;
        }

        // Falls back to the default text, or to any stored text when no None value exists.
        return _values.TryGetValue(ApplicationLanguage.None, out var defaultValue) ? defaultValue : _values.Values.First();
    }

    public sealed class JsonConverter : JsonConverter<ChangelogEntry>
    {
        private static readonly FrozenDictionary<ApplicationLanguage, string> _languageToCultureMap;
        private static readonly FrozenDictionary<string, ApplicationLanguage> _cultureToLanguageMap;

        /// <summary>
        /// Builds both lookups once; Add throws if two members share a culture name, surfacing as a
        /// type-initialiser failure.
        /// </summary>
        static JsonConverter()
        {
            var languageNames = Enum.GetNames<ApplicationLanguage>();
            var languageToCultureMap = new Dictionary<ApplicationLanguage, string>(languageNames.Length);
            var cultureToLanguageMap = new Dictionary<string, ApplicationLanguage>(languageNames.Length);

            foreach (var language in languageNames)
            {
                var field = typeof(ApplicationLanguage).GetField(language)!;
                var value = (ApplicationLanguage)field.GetValue(null)!;
                var culture = field.GetCustomAttribute<LanguageCultureAttribute>()!.Culture.Name;
                languageToCultureMap.Add(value, culture);
                cultureToLanguageMap.Add(culture, value);
            }

            _languageToCultureMap = languageToCultureMap.ToFrozenDictionary();
            _cultureToLanguageMap = cultureToLanguageMap.ToFrozenDictionary();
        }

        public override ChangelogEntry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                return ReadCore(ref reader, options);
            }
            // Collapse per-entry JSON failures into a null entry so callers can
            // filter the bad entry without taking down the surrounding array.
            catch (JsonException)
            {
                reader.Skip();
                // The null slot is filtered by Changelog's array read; the containing array keeps
                // its other entries.
                return null;
            }
        }

        private static ChangelogEntry ReadCore(ref Utf8JsonReader reader, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                string text = reader.GetString();
                // A whitespace string is treated as an empty entry rather than
                // surfaced as a malformed changelog row.
                return string.IsNullOrWhiteSpace(text) ? null : new ChangelogEntry(text);
            }

            // Any non-string, non-object token fails here with JsonException, which Read turns
            // into null.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(ref reader, options);
            if (values is null || values.Count is 0)
            {
                return null;
            }

            var valuesDictionary = new Dictionary<ApplicationLanguage, string>(values.Count);
            foreach (var pair in values)
            {
                var culture = pair.Key;
                // Culture keys match by exact Culture.Name, ordinally, so "en-us" does not match
                // "en-US"; unmatched keys are dropped.
                if (_cultureToLanguageMap.TryGetValue(culture, out var language))
                {
                    valuesDictionary.Add(language, pair.Value);
                }
            }

            // Every key on the wire was unknown to the local ApplicationLanguage
            // enum, so the dictionary ends up empty — surface that as a null
            // entry rather than constructing a ChangelogEntry with no data.
            return valuesDictionary.Count is 0 ? null : new ChangelogEntry(valuesDictionary);
        }

        public override void Write(Utf8JsonWriter writer, ChangelogEntry value, JsonSerializerOptions options)
        {
            var values = value._values;
            // A lone default text writes as a bare string, the short form ReadCore accepts back.
            if (values.Count is 1 && values.TryGetValue(ApplicationLanguage.None, out var defaultValue))
            {
                writer.WriteStringValue(defaultValue);
                return;
            }

            // Pre-size the output dictionary to the number of translations.
            var output = new Dictionary<string, string>(values.Count);
            foreach (var pair in values)
            {
                // Every stored language has a culture name, so this lookup cannot miss for
                // enum-defined keys.
                output.Add(_languageToCultureMap[pair.Key], pair.Value);
            }

            JsonSerializer.Serialize(writer, output, options);
        }
    }
}
