/*
 * Reads dates by parsing the string with DateTime.Parse under the current culture and converting
 * to UTC; a string without an offset is taken as local time. Null or empty gives
 * default(DateTime), and writing always emits UTC.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaRen.Infrastructure.Http.Json;

internal sealed class UtcDateTimeJsonConverter : JsonConverter<DateTime>
{
    public override DateTime Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var rawJsonDateString = reader.GetString();

        if (string.IsNullOrEmpty(rawJsonDateString))
            return default;

        var dateTime = DateTime.Parse(rawJsonDateString);
        return dateTime.ToUniversalTime();
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        var utc = value.ToUniversalTime();
        writer.WriteStringValue(utc);
    }
}
