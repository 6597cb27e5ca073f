/*
 * Declares three health bar bands: Green, Yellow and Red, numbered 0 to 2.
 */
using QuariRen.Core;
using UnityEngine;
using Rect = UnityEngine.Rect;
using Color = UnityEngine.Color;

namespace QuariRen.Presentation
{
    public enum HealthBarBand
    {
        Green = 0,
        Yellow = 1,
        Red = 2
    }
}
