using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorvaVia.Core.Models;

/// <summary>Reads an enum from its name in any case (or its number) and writes the name.</summary>
public sealed class CaseInsensitiveJsonStringEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int number))
            return (T)Enum.ToObject(typeof(T), number);
        string? name = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        if (name is not null && Enum.TryParse(name, ignoreCase: true, out T value)) return value;
        throw new JsonException($"'{name}' is not a {typeof(T).Name}.");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
