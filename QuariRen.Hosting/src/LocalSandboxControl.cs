/*
 * Exposes sandbox-mode controls for one local match session, reading counts, limits and options
 * straight from the session's sandbox state. Each mutating call first checks IsCurrent, so the
 * control stops acting once the host has moved to another session or this one is retired. Reads do
 * not check IsCurrent and keep reporting the bound session's state.
 */
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Hosting
{
    public sealed class LocalSandboxControl
    {
        private readonly LocalMatchHost host; private readonly MatchSession session;
        internal LocalSandboxControl(LocalMatchHost host, MatchSession session) { this.host = host; this.session = session; }
        public MatchStamp Stamp { get { return session.InitialStamp; } }
        /// <summary>
        /// Requires both that the host still holds this exact session and that the session has not
        /// been retired; every Try and Request method below depends on this.
        /// </summary>
        public bool IsCurrent { get { return host.IsSession(session) && !session.Retired; } }
        public bool RetireRequired { get { return session.SandboxRetireRequired; } }
        public long Revision { get { return session.SandboxMode.Revision; } }
        public int UnitCount { get { return session.SandboxMode.UnitCount; } }
        public int BuildingCount { get { return session.SandboxMode.BuildingCount; } }
        public int UnitLimit { get { return session.SandboxMode.UnitLimit; } }
        public int BuildingLimit { get { return session.SandboxMode.BuildingLimit; } }
        public double ResetCooldown { get { return ModeDefinitions.Sandbox.ResetCooldown; } }
        public SandboxOptionsDefinition GetOptions() { return session.SandboxMode.GetOptions(); }
        public bool TrySetOptions(SandboxOptionsDefinition options) { return IsCurrent && session.TrySetSandboxOptions(options); }
        public SandboxSpawnResult TrySpawn(string unitType, SandboxSpawnSide side, int count, WorldPosition position)
        { return IsCurrent ? session.TrySandboxSpawn(unitType,side,count,position) : new SandboxSpawnResult(0,"unavailable"); }
        public bool TryMarkPassive(EntityKey unit) { return IsCurrent && session.TryMarkSandboxPassive(unit); }
        public bool RequestReset() { return IsCurrent && host.TrySandboxReset(); }
    }
}
