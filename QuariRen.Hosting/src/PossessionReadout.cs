/*
 * Carries a player's possession state for one read: the possessed unit, turret aim if present, and
 * the latest refusal with its counter.
 */
using QuariRen.Core;

namespace QuariRen.Hosting
{
    public readonly struct PossessionReadout
    {
        public long UnitId { get; }
        public bool HasTurret { get; }
        public double TurretYaw { get; }
        public double TurretPitch { get; }
        public PossessionRefusal Refusal { get; }
        /// <summary>
        /// Increases with every recorded refusal, so a changed value signals a new one.
        /// </summary>
        public long RefusalSerial { get; }
        public PossessionReadout(long unitId, bool hasTurret, double turretYaw, double turretPitch,
            PossessionRefusal refusal, long refusalSerial)
        {
            UnitId = unitId;
            HasTurret = hasTurret;
            TurretYaw = turretYaw;
            TurretPitch = turretPitch;
            Refusal = refusal;
            RefusalSerial = refusalSerial;
        }
        /// <summary>
        /// Matches the host's reply to a stale handle: no unit, no turret, no refusal.
        /// </summary>
        public static readonly PossessionReadout None = new PossessionReadout(0, false, 0, 0, PossessionRefusal.None, 0);
    }
}
