/*
 * Writes Vector3I as a compact JSON array of three integers, [X, Y, Z], and reads such an array
 * back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

internal class Vector3IConverter : JsonConverter<Vector3I>
{
    public override void Write(Utf8JsonWriter writer, Vector3I value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteNumberValue(value.Z);
        writer.WriteEndArray();
    }

    public override Vector3I Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        int[]? values = JsonSerializer.Deserialize<int[]>(ref reader, options);
        // A JSON null or an array such as [1, 2] throws. Elements that are not integers already
        // fail during the int[] deserialization.
        if (values == null || values.Length != 3)
        {
            throw new JsonException("Expected an array of three integer values for Vector3I.");
        }

        return (values[0], values[1], values[2]);
    }
}
