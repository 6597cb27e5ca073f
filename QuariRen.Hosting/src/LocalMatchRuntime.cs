/*
 * Declares the internal unit order kinds and the two sides a sandbox spawn can use.
 */
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Hosting;

internal enum UnitOrderKind
{
    Move,
    AttackMove,
    Attack,
    HarvestAuto,
    Load,
    Capture,
    Garrison,
    RepairStructure,
    AttackStructure,
    RepairBridge,
}

public enum SandboxSpawnSide
{
    Own,
    Target,
}
