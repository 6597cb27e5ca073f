/*
 * Declares two enums: TouchMode with Pan and Box, and TouchGesture, which adds None, Pending,
 * Pinch and LongPress.
 */
using UnityEngine;

namespace QuariRen.Input
{
    public enum TouchMode
    {
        Pan,
        Box
    }

    public enum TouchGesture
    {
        None,
        Pending,
        Pan,
        Box,
        Pinch,
        LongPress
    }
}
