/*
 * Declares three snapshot decisions: Ignore, Apply and ResetAndApply, numbered 0 to 2.
 */
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    public enum SliceSnapshotDecision
    {
        Ignore = 0,
        Apply = 1,
        ResetAndApply = 2
    }
}
