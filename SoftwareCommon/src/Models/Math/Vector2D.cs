/*
 * A two-component double vector whose operators all work per component. It converts implicitly to
 * and from a (double, double) tuple, and implicitly from Vector2I. Ceiling and Floor round each
 * component to get back to Vector2I. For JSON it is read and written as a two-element array by the
 * converter below.
 */
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

[JsonConverter(typeof(Vector2DConverter))]
public readonly record struct Vector2D(double X, double Y) {
    public Vector2I Ceiling() {
        return new(
            (int)System.Math.Ceiling(X),
            (int)System.Math.Ceiling(Y)
        );
    }

    /// <summary>
    /// Floor moves negatives away from zero: (-1.5, 2.5) gives (-2, 2), while Ceiling gives (-1,
    /// 3).
    /// </summary>
    public Vector2I Floor() {
        return new(
            (int)System.Math.Floor(X),
            (int)System.Math.Floor(Y)
        );
    }

    public static implicit operator Vector2D((double x, double y) t) {
        return new(t.x, t.y);
    }

    public static implicit operator (double x, double y)(Vector2D v) {
        return new(v.X, v.Y);
    }

    public static implicit operator Vector2D(Vector2I v) {
        return new(v.X, v.Y);
    }

    public static Vector2D operator +(Vector2D left, Vector2D right) => new(left.X + right.X, left.Y + right.Y);
    /// <summary>
    /// Adds the same scalar to both components, so (1, 2) + 3 gives (4, 5).
    /// </summary>
    public static Vector2D operator +(Vector2D left, double scalar) => new(left.X + scalar, left.Y + scalar);
    public static Vector2D operator -(Vector2D left, Vector2D right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2D operator -(Vector2D v) => new(-v.X, -v.Y);
    /// <summary>
    /// Multiplies per component, as the Hadamard product, not a dot product: (2, 3) * (4, 5) gives
    /// (8, 15).
    /// </summary>
    public static Vector2D operator *(Vector2D left, Vector2D right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2D operator *(Vector2D left, double scalar) => new(left.X * scalar, left.Y * scalar);
    public static Vector2D operator /(Vector2D left, Vector2D right) => new(left.X / right.X, left.Y / right.Y);
    /// <summary>
    /// Follows IEEE doubles, so dividing by zero yields infinity or NaN and does not throw.
    /// </summary>
    public static Vector2D operator /(Vector2D left, double scalar) => new(left.X / scalar, left.Y / scalar);
}

class Vector2DConverter : System.Text.Json.Serialization.JsonConverter<Vector2D> {
    public override void Write(System.Text.Json.Utf8JsonWriter writer, Vector2D value, System.Text.Json.JsonSerializerOptions options) {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteEndArray();
    }

    public override Vector2D Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) {
        // The value is read as a plain double array, passing the options through. A JSON null
        // gives null here and is rejected below.
        var vals = System.Text.Json.JsonSerializer.Deserialize<double[]>(ref reader, options);

        if (vals == null || vals.Length != 2)
        {
            throw new System.Text.Json.JsonException("Expected an array of two double values for Vector2D.");
        }

        // Builds the result through the tuple conversion defined on Vector2D.
        return (vals[0], vals[1]);
    }
}
