/*
 * Writes Vector3ND as a JSON array with exactly three elements and writes null for each missing
 * component. For example, (1.5, null, 2) becomes [1.5, null, 2], and reading reverses this.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

internal class Vector3NDConverter : JsonConverter<Vector3ND>
{
    public override void Write(Utf8JsonWriter writer, Vector3ND value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();

        // Each component always writes one element, even when it has no value, so positions stay
        // fixed and Read can map index to axis.
        if (value.X != null)
        {
            writer.WriteNumberValue(value.X.Value);
        }
        else
        {
            writer.WriteNullValue();
        }

        if (value.Y != null)
        {
            writer.WriteNumberValue(value.Y.Value);
        }
        else
        {
            writer.WriteNullValue();
        }

        if (value.Z != null)
        {
            writer.WriteNumberValue(value.Z.Value);
        }
        else
        {
            writer.WriteNullValue();
        }

        writer.WriteEndArray();
    }

    public override Vector3ND Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Elements inside the array may be null, but a null array or any length other than three
        // throws.
        double?[]? values = JsonSerializer.Deserialize<double?[]>(ref reader, options);
        if (values == null || values.Length != 3)
        {
            throw new JsonException("Expected an array of three double values for Vector3ND.");
        }

        return (values[0], values[1], values[2]);
    }
}
