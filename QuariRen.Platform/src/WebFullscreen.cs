using UnityEngine;

namespace QuariRen.Platform
{
    /// <summary>
    /// Fullscreen for the browser build. The browser grants it only from a user gesture, so Toggle
    /// is called from a button press.
    /// </summary>
    public static class WebFullscreen
    {
        public static bool Available { get { return Application.platform == RuntimePlatform.WebGLPlayer; } }
        public static bool IsFullscreen { get { return Screen.fullScreen; } }

        public static void Toggle() { Screen.fullScreen = !Screen.fullScreen; }
    }
}
