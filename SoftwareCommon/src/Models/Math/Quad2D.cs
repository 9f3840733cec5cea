/*
 * A two-variable quadratic C + HL·x + VL·y + TQ·x·y + HQ·x² + VQ·y², which can be tested for
 * flatness, evaluated, or rescaled per axis.
 */
namespace SoftwareCommon.Models.Math;

public readonly record struct Quad2D(double C, double HL, double VL, double TQ, double HQ, double VQ) {
    public bool IsFlat() {
        return HL == 0 && VL == 0 && TQ == 0 && HQ == 0 && VQ == 0;
    }

    public double Evaluate(double x, double y) {
        return C + HL * x + VL * y + TQ * x * y + HQ * x * x + VQ * y * y;
    }

    /// <summary>
    /// Substitutes x·factor.X and y·factor.Y, so each coefficient gains its term's factor powers,
    /// while C stays unchanged.
    /// </summary>
    public Quad2D Scale(Vector2D factor) {
        return new Quad2D(C, HL * factor.X, VL * factor.Y, TQ * factor.X * factor.Y, HQ * factor.X * factor.X, VQ * factor.Y * factor.Y);
    }
}
