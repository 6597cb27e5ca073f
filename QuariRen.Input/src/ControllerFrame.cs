/*
 * Holds one frame of controller state: two-axis values for pan, cursor and navigation, single axes
 * for rotate and zoom, button flags, and a connected flag.
 */
using UnityEngine;

namespace QuariRen.Input
{
    public struct ControllerFrame
    {
        public Vector2 Pan;

        public Vector2 Cursor;

        public Vector2 Navigation;

        public float Rotate;

        public float Zoom;

        public bool Select;

        public bool Order;

        public bool Stop;

        public bool Home;

        public bool Cancel;

        public bool FocusToggle;

        public bool Connected;
    }
}
