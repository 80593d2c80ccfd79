using System;
using System.Windows;
namespace ShadowBoardDesigner;
/// <summary>
/// Eine rotierende Zeigebewegung um die Werkzeugmitte: die Drehung ist die
/// Summe der Richtungswechsel rund um den Mittelpunkt. Dieser Ablauf erkennt
/// auch unbegrenzte Umdrehungen, ohne beim Überschreiten der Systemgrenzen
/// zurückzuspringen.
/// </summary>
sealed class RotationPointer {
    /// <summary>
    /// Halves the pointer angle, so one full circle of the pointer turns the tool by 180 degrees.
    /// </summary>
    private const double Sensitivity = 0.5; // einheitlich langsame, genaue Drehung
    private const double MinimumRadius = 8; // Bewegung nahe der Mitte schaltet die Drehung aus
    private Vector? _previous;
    private double _angle;

    /// <summary>
    /// A start point within the minimum radius gives no reference direction; the first valid move
    /// then only sets one.
    /// </summary>
    public RotationPointer(Vector direction) =>
        _previous = direction.LengthSquared < MinimumRadius * MinimumRadius ? null : direction;

    internal bool TryTurn(Vector direction, out double angle) {
        angle = _angle;
        // Near the centre the direction is unstable, so the reference is dropped and turning
        // resumes only after a fresh sample outside the radius.
        if (direction.LengthSquared < MinimumRadius * MinimumRadius) {
            _previous = null;
            return false;
        }
        Vector? last = _previous;
        _previous = direction;
        if (last is not { } previous) return false;
        // AngleBetween gives a signed step of at most 180 degrees, so summing steps keeps counting
        // past full turns; e.g. a 40 degree pointer step adds 20.
        double rotationPart = Vector.AngleBetween(previous, direction) * Sensitivity;
        // Ignores negligible steps so callers are not told about a turn that changes nothing.
        if (Math.Abs(rotationPart) < 1e-8) return false;
        angle = _angle += rotationPart; // laufende Drehrichtung erhalten und aufsummieren
        return true;
    }
}
