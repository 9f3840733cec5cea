/*
 * A two-component integer vector for grid positions and sizes, with per-component arithmetic,
 * Min/Max and a 0/1 mask. Operators that take a double scalar return Vector2D. It converts
 * implicitly to and from an (int, int) tuple and is stored in JSON as a two-element integer array.
 */
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

[JsonConverter(typeof(Vector2IConverter))]
public readonly record struct Vector2I(int X, int Y) {
    /// <summary>
    /// Replaces the record's default "Vector2I { X = …, Y = … }" text with "(X, Y)".
    /// </summary>
    public override string ToString() => $"({X}, {Y})";
    public readonly Vector2I Min(Vector2I other) => new Vector2I(System.Math.Min(X, other.X), System.Math.Min(Y, other.Y));
    public readonly Vector2I Max(Vector2I other) => new Vector2I(System.Math.Max(X, other.X), System.Math.Max(Y, other.Y));
    /// <summary>
    /// Maps each nonzero component to 1 and zero to 0, so (-3, 0) gives (1, 0).
    /// </summary>
    public Vector2I Binarize() => new ( X != 0 ? 1 : 0, Y != 0 ? 1 : 0 );
    
    public static implicit operator Vector2I((int x, int y) t) {
        return new(t.x, t.y);
    }
    
    public static implicit operator (int x, int y)(Vector2I v) {
        return new(v.X, v.Y);
    }
    
    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator +(Vector2I left, int value) => new(left.X + value, left.Y + value);
    public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2I operator -(Vector2I left, int value) => new(left.X - value, left.Y - value);
    
    public static Vector2I operator *(Vector2I left, Vector2I right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2I operator *(Vector2I left, int value) => new(left.X * value, left.Y * value);
    /// <summary>
    /// Multiplying by a double widens to Vector2D: (3, 4) * 0.5 gives (1.5, 2).
    /// </summary>
    public static Vector2D operator *(Vector2I left, double value) => new(left.X * value, left.Y * value);
    /// <summary>
    /// Integer division truncates toward zero, so (7, -7) / (2, 2) gives (3, -3). A zero divisor
    /// component throws DivideByZeroException.
    /// </summary>
    public static Vector2I operator /(Vector2I left, Vector2I right) => new(left.X / right.X, left.Y / right.Y);
    public static Vector2I operator /(Vector2I left, int value) => new(left.X / value, left.Y / value);
    /// <summary>
    /// Dividing by a double keeps the fraction: (3, 4) / 2.0 gives (1.5, 2).
    /// </summary>
    public static Vector2D operator /(Vector2I left, double value) => new(left.X / value, left.Y / value);
}

class Vector2IConverter : System.Text.Json.Serialization.JsonConverter<Vector2I> {
    public override void Write(System.Text.Json.Utf8JsonWriter writer, Vector2I value, System.Text.Json.JsonSerializerOptions options) {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteEndArray();
    }
    
    public override Vector2I Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) {
        // Deserializing into int[] makes System.Text.Json reject non-integer numbers such as 1.5
        // before the length check runs.
        var vals = System.Text.Json.JsonSerializer.Deserialize<int[]>(ref reader, options);
        if (vals == null || vals.Length != 2)
        {
            throw new System.Text.Json.JsonException("Expected an array of two integer values for Vector2I.");
        }
        return (vals[0], vals[1]);
    }
}
