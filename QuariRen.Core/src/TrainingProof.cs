/*
 * Actions that count as proof of progress in training.
 */
namespace QuariRen.Core;

public enum TrainingProof
{
    Selection = 0,
    Attack = 1,
    BuildingCompleted = 2,
    Economy = 3,
    UnitProduced = 4,
    OutpostResolved = 5,
}
