/*
 * Declares six crosshair styles, numbered 0 to 5, with None as the last value.
 */
using QuariRen.Core;
using UnityEngine;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;

namespace QuariRen.Presentation
{
    public enum CrosshairStyle
    {
        Cross = 0,
        Dot = 1,
        Circle = 2,
        Scope = 3,
        Shotgun = 4,
        None = 5
    }
}
