/*
 * Snapshot of one frame of mouse and keyboard input: pointer position and scroll, button flags,
 * key flags, a digit and a touch-origin flag.
 */
using UnityEngine;

namespace QuariRen.Input
{
    public struct InputFrame
    {
        public Vector2 MousePosition;

        public Vector2 MouseScroll;

        /// <summary>
        /// Each mouse button has separate Down, Held and Up flags, so a reader can check a press or
        /// a release apart from the held state.
        /// </summary>
        public bool LeftDown;

        public bool LeftHeld;

        public bool LeftUp;

        public bool RightDown;

        public bool RightHeld;

        public bool RightUp;

        public bool KeyW;

        public bool KeyA;

        public bool KeyS;

        public bool KeyD;

        public bool KeyQ;

        public bool KeyE;

        public bool KeyLeft;

        public bool KeyRight;

        public bool KeyX;

        public bool KeyF;

        public bool KeyG;

        public bool KeyShift;

        public bool KeyCtrl;

        public bool KeyC;

        public bool KeyV;

        public bool KeyZ;

        public bool KeyR;

        public bool KeyB;

        public bool KeyH;

        public bool KeyHome;

        public bool KeySpace;

        /// <summary>
        /// Tab is carried as separate down and up flags, with no held flag.
        /// </summary>
        public bool KeyTabDown;

        public bool KeyTabUp;

        public bool KeyU;

        public bool KeyEscape;

        public int Digit;

        /// <summary>
        /// FromTouch marks a frame whose values came from touch rather than from mouse and
        /// keyboard.
        /// </summary>
        public bool FromTouch;
    }
}
