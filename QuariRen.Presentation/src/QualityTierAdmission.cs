/*
 * Declares three small enums: graphics quality (Auto, Low, Medium, High), fire mode (Auto, Semi)
 * and weather state (Clear, Light, Storm).
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace QuariRen.Presentation
{
    public enum GraphicsQuality
    {
        Auto = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }

    public enum FireMode
    {
        Auto = 0,
        Semi = 1
    }

    public enum WeatherState
    {
        Clear = 0,
        Light = 1,
        Storm = 2
    }
}
