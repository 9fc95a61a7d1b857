/*
 * Converts Gender to and from a JSON string, mapping male and female and treating anything else,
 * including a null token, as unstated.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meow.Core;

/// <summary>Reads and writes a gender as one short English word; anything else reads as unstated.</summary>
internal sealed class GenderJson : JsonConverter<Gender>
{
    public override Gender Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        reader.GetString() switch
        {
            "male" => Gender.Male,
            "female" => Gender.Female,
            _ => Gender.Unstated,
        };

    /// <summary>
    /// Unstated and any other value are written as "other", which reads back as Unstated.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Gender value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            Gender.Male => "male",
            Gender.Female => "female",
            _ => "other",
        });
}
