/*
 * Why a training step was reset.
 */
namespace QuariRen.Core;

public enum TrainingResetReason
{
    Manual = 0,
    Auto = 1,
    TargetLost = 2,
    Prerequisite = 3,
}
