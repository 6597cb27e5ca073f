/*
 * Command types that can be submitted. The AI nodes here use Move, AttackTarget, UnloadTransport
 * and UseUnitAbility. Values are explicit numbers, so each type keeps its number if members are
 * reordered.
 */
namespace QuariRen.Core;

public enum CommandKind
{
    Move = 0,
    AttackMove = 1,
    AttackTarget = 2,
    Stop = 3,
    Scatter = 4,
    QueueMove = 5,
    SetStance = 6,
    LoadTransport = 7,
    UnloadTransport = 8,
    UseUnitAbility = 9,
    PlaceBuilding = 10,
    ProduceUnit = 11,
    CancelProduction = 12,
    SetRallyPoint = 13,
    SellBuilding = 14,
    RepairBuilding = 15,
    IonStrike = 16,
    Airdrop = 17,
    RequestFullSnapshot = 18,
    ReverseMove = 19,
    EnterStructure = 20,
    ExitStructure = 21,
    AttackStructure = 22,
}
