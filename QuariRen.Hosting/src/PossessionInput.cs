/*
 * Carries one client's intent for a controlled unit as an immutable value: which unit, a sequence
 * number, a movement pair, yaw and pitch in radians, and fire flags. SemiAuto defaults to false
 * when the constructor omits it.
 */
namespace QuariRen.Hosting;

using QuariRen.Core;

/// <summary>
/// Client intent for a controlled unit.
/// </summary>
public readonly struct PossessionInput
{
    public PossessionInput(
        EntityKey unit,
        long seq,
        double moveX,
        double moveZ,
        double yawRadians,
        double pitchRadians,
        bool fire,
        bool semiAuto = false)
    {
        Unit = unit;
        Seq = seq;
        MoveX = moveX;
        MoveZ = moveZ;
        YawRadians = yawRadians;
        PitchRadians = pitchRadians;
        Fire = fire;
        SemiAuto = semiAuto;
    }

    public EntityKey Unit { get; }

    public long Seq { get; }

    public double MoveX { get; }

    public double MoveZ { get; }

    public double YawRadians { get; }

    public double PitchRadians { get; }

    public bool Fire { get; }

    public bool SemiAuto { get; }
}
