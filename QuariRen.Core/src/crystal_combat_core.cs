/*
 * Defines immutable carriers for combat data: an operation setting with an on/off flag and an
 * energy multiplier, a readout describing one combat event, and a receipt pairing a shot count
 * with impact tickets. Readouts and receipts can only be built inside this assembly because their
 * constructors are internal, so other code only reads them.
 */
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    public readonly struct CombatOperation
    {
        public bool Enabled { get; }
        public double EnergyMultiplier { get; }
        /// <summary>
        /// An omitted energyMultiplier defaults to 1. The value is stored without a range check, so
        /// zero or negative values pass through.
        /// </summary>
        public CombatOperation(bool enabled, double energyMultiplier = 1d)
        {
            Enabled = enabled;
            EnergyMultiplier = energyMultiplier;
        }
    }

    public sealed class CombatReadout
    {
        public MatchStamp Stamp { get; }
        public CombatReadoutKind Kind { get; }
        public EntityKey Attacker { get; }
        public EntityKey Target { get; }
        public WorldPosition Origin { get; }
        public WorldPosition Position { get; }
        public string Weapon { get; }
        public double Damage { get; }
        /// <summary>
        /// This is nullable, so a readout may carry no impact value.
        /// </summary>
        public double? ImpactAt { get; }
        internal CombatReadout(MatchStamp stamp, CombatReadoutKind kind, EntityKey attacker, EntityKey target, WorldPosition origin, WorldPosition position, string weapon, double damage, double? impactAt)
        {
            Stamp=stamp; Kind=kind; Attacker=attacker; Target=target; Origin=origin;
            Position=position; Weapon=weapon; Damage=damage; ImpactAt=impactAt;
        }
    }

    public sealed class CombatFireReceipt
    {
        public int Shots { get; }
        public IReadOnlyList<ImpactTicket> Impacts { get; }
        /// <summary>
        /// AsReadOnly wraps the passed list rather than copying it, so later changes to that list
        /// show through Impacts.
        /// </summary>
        internal CombatFireReceipt(int shots, List<ImpactTicket> impacts) { Shots=shots; Impacts=impacts.AsReadOnly(); }
    }
}
