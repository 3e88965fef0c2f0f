/*
 * Reads an enum from a JSON string, ignoring case. Null, empty or unrecognised text yields the
 * constructor's default instead of throwing, and writing emits the enum's name.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaRen.Infrastructure.Http.Json;

public class LenientEnumConverter<T>(T defaultValue = default)
    : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        return string.IsNullOrEmpty(raw) || !Enum.TryParse(raw, ignoreCase: true, out T value)
            ? defaultValue
            : value;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
