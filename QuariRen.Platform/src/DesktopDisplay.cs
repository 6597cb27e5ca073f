using UnityEngine;

namespace QuariRen.Platform
{
    /// <summary>
    /// Fullscreen for the standalone player; the browser and mobile builds have none here.
    /// </summary>
    public static class DesktopDisplay
    {
        public static bool Available { get { return Application.platform != RuntimePlatform.WebGLPlayer && !Application.isMobilePlatform; } }
        public static bool IsFullscreen { get { return Screen.fullScreen; } }

        public static void ToggleFullscreen() { Screen.fullScreen = !Screen.fullScreen; }
    }
}
