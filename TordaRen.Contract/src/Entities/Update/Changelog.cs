using TordaRen.Contract.Extensions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Entities.Update;

/// <summary>
/// Every Changelog, including nested ones, goes through this converter, so JSON input never throws
/// past it.
/// </summary>
[JsonConverter(typeof(Changelog.JsonConverter))]
public sealed class Changelog
{
    public ChangelogEntry[] Added { get; init; } = [];
    public ChangelogEntry[] Changed { get; init; } = [];
    public ChangelogEntry[] Deprecated { get; init; } = [];
    public ChangelogEntry[] Removed { get; init; } = [];
    public ChangelogEntry[] Fixed { get; init; } = [];
    public ChangelogEntry[] Security { get; init; } = [];

    /// <summary>
    /// Shared instance; its arrays are empty and init-only, so handing it out repeatedly is not
    /// observable by callers.
    /// </summary>
    public static Changelog Empty { get; } = new Changelog();

    public sealed class JsonConverter : JsonConverter<Changelog>
    {
        public override Changelog Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var start = reader;
            try
            {
                // A non-object value such as null, a string or an array is skipped as a whole so
                // the reader ends past it and the parent object keeps reading.
                if (reader.TokenType != JsonTokenType.StartObject)
                {
                    reader.Skip();
                    return Empty;
                }

                return ReadCategorizedWireFormat(ref reader, options);
            }
            // A single malformed value (e.g. a category whose payload is neither
            // an array nor a plain string) collapses the whole changelog to
            // Changelog.Empty.
            catch (JsonException)
            {
                reader = start;
                reader.Skip();
                return Empty;
            }
        }

        public override void Write(Utf8JsonWriter writer, Changelog value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            foreach (var category in ChangelogExtensions.AllCategories)
            {
                var entries = value.GetEntries(category);
                // Empty categories are omitted, so Changelog.Empty writes as {} and reads back as
                // Empty.
                if (entries.Length == 0)
                {
                    continue;
                }

                // Written in enum-name casing (e.g. "Added"); Read accepts it because category
                // names parse case-insensitively.
                writer.WritePropertyName(category.ToString());
                JsonSerializer.Serialize(writer, entries, options);
            }

            writer.WriteEndObject();
        }

        private static Changelog ReadCategorizedWireFormat(ref Utf8JsonReader reader, JsonSerializerOptions options)
        {
            var categories = ChangelogExtensions.CreateEmptyCategoryMap();

            // Stops at this object's EndObject; nested values are consumed by Skip or Deserialize,
            // so depth stays aligned.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    reader.Skip();
                    continue;
                }

                var propertyName = reader.GetString()!;
                // Moves onto the value token; every branch below must consume it fully before the
                // next loop Read.
                reader.Read();

                if (!propertyName.TryParseJsonName(out var category))
                {
                    // Unknown category: drop the whole property, including
                    // its value. Skip() handles both array and plain-string
                    // payloads, so we don't have to reconstruct the value
                    // shape ourselves here.
                    reader.Skip();
                    continue;
                }

                // A category repeated in the same document replaces the earlier value rather than
                // appending to it.
                categories[category] = ReadCategoryEntries(ref reader, options);
            }

            var changelog = categories.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray()).ToChangelog();
            // An object with only unknown or empty categories collapses to Empty.
            return changelog.HasContent() ? changelog : Empty;
        }

        /// <summary>
        /// Any other token, like a number, leaves the reader on that scalar, which the next Read
        /// steps past; a nested object is read whole as a single entry.
        /// </summary>
        private static List<ChangelogEntry> ReadCategoryEntries(ref Utf8JsonReader reader, JsonSerializerOptions options) =>
            reader.TokenType switch
            {
                JsonTokenType.String => ReadSingleEntryList(reader.GetString()!),
                JsonTokenType.StartObject =>
                    JsonSerializer.Deserialize<ChangelogEntry>(ref reader, options) is { } entry
                        ? new List<ChangelogEntry> { entry }
                        : [],
                JsonTokenType.StartArray =>
                // Deserialize the array into a strongly-typed buffer, drop the
                // null slots left behind by failed element reads, and project
                // to a List so the caller can append into the category bucket
                // without further conversions.
                (JsonSerializer.Deserialize<ChangelogEntry[]>(ref reader, options)
                    ?? Array.Empty<ChangelogEntry>())
                    .Where(entry => entry is not null)
                    .ToList(),
                _ => []
            };

        // for a string - single entry list
        private static List<ChangelogEntry> ReadSingleEntryList(string text)
        {
            // Whitespace-only text adds nothing, matching how the entry converter drops whitespace
            // strings.
            if (string.IsNullOrWhiteSpace(text))
            {
                return [];
            }

            const int entriesCount = 1;
            var result = new List<ChangelogEntry>(capacity: entriesCount);
            // SetCount makes the single slot addressable through the span; the span write then
            // fills it.
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(result, entriesCount);
            System.Runtime.InteropServices.CollectionsMarshal.AsSpan(result)[0] = new ChangelogEntry(text);
            return result;
        }
    }
}
