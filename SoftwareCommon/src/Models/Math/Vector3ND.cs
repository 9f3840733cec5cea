/*
 * A three-component vector of optional doubles, written to JSON by Vector3NDConverter, that
 * converts both ways with a matching named tuple.
 */
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

[JsonConverter(typeof(Vector3NDConverter))]
public readonly record struct Vector3ND(double? X, double? Y, double? Z) {
    public static implicit operator Vector3ND((double? X, double? Y, double? Z) t) => new(t.X, t.Y, t.Z);
    public static implicit operator (double? X, double? Y, double? Z)(Vector3ND v) => (v.X, v.Y, v.Z);
}
