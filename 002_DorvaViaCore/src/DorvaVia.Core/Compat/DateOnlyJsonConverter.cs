/*
 * Converts DateOnly to and from JSON strings in the fixed yyyy-MM-dd form, using the invariant
 * culture, so a value written by Write reads back unchanged through Read.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace DorvaVia.Core.Compat;

/// <summary>Serializa DateOnly como "yyyy-MM-dd" (por defecto STJ no lo soporta).</summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        var s = reader.GetString();
        // A JSON null, or a string that is not exactly in this form (for example, a month without
        // its leading zero), fails parsing and throws.
        if (s is null || !DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw new System.Text.Json.JsonException($"'{s}' is not a date (yyyy-MM-dd).");
        return d;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DateOnly value,
        System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
