/*
 * JSON converters for DateTime and DateTime? that read text as UTC and write every value converted
 * to UTC, in a format from the string table, with invariant culture. The nullable converter
 * handles the null token itself and passes real values to a shared instance of the plain one.
 */
namespace Meow.Core;

using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

// Timestamps are read and written as UTC, so no instant's rendering shifts with
// the writer's clock.

/// <summary>UTC timestamps as invariant-culture text.</summary>
internal sealed class Iso8601Seconds : JsonConverter<DateTime> {
    /// <summary>
    /// Text with no offset is assumed to be UTC. Text with an offset is converted to UTC. Either
    /// way the result has Kind Utc.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader r, Type _, JsonSerializerOptions __) =>
        DateTime.Parse(r.GetString()!, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// ToUniversalTime treats a value of Unspecified kind as local time, so such a value shifts by
    /// the local offset before it is formatted.
    /// </summary>
    public override void Write(Utf8JsonWriter w, DateTime v, JsonSerializerOptions _) =>
        w.WriteStringValue(v.ToUniversalTime().ToString(Localization.StringTable.LocalizedString92(), CultureInfo.InvariantCulture));
}

/// <summary>DateTime? companion: null stays null, any value goes through
/// <see cref="Iso8601Seconds"/>.</summary>
internal sealed class Iso8601SecondsNullable : JsonConverter<DateTime?> {
    private static readonly Iso8601Seconds Inner = new();

    /// <summary>
    /// A JSON null token returns null without reaching Inner.
    /// </summary>
    public override DateTime? Read(ref Utf8JsonReader r, Type _, JsonSerializerOptions o) =>
        r.TokenType == JsonTokenType.Null ? null : Inner.Read(ref r, typeof(DateTime), o);

    public override void Write(Utf8JsonWriter w, DateTime? v, JsonSerializerOptions o) {
        if (v is { } notNull) Inner.Write(w, notNull, o);
        else w.WriteNullValue();
    }
}
