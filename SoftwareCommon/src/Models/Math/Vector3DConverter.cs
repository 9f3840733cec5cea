/*
 * Serializes Vector3D as a JSON array [X, Y, Z]. On reading, it accepts only an array of exactly
 * three numbers and throws JsonException for null or any other length.
 */
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

class Vector3DConverter : System.Text.Json.Serialization.JsonConverter<Vector3D> {
    public override void Write(System.Text.Json.Utf8JsonWriter writer, Vector3D value, System.Text.Json.JsonSerializerOptions options) {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteNumberValue(value.Z);
        writer.WriteEndArray();
    }

    public override Vector3D Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) {
        // Reads through a double array, honoring the caller's options, then checks the element
        // count.
        var vals = System.Text.Json.JsonSerializer.Deserialize<double[]>(ref reader, options);

        if (vals == null || vals.Length != 3)
        {
            throw new System.Text.Json.JsonException("Expected an array of three double values for Vector3D.");
        }

        // Builds the Vector3D through an implicit conversion from a three-double tuple.
        return (vals[0], vals[1], vals[2]);
    }
}
