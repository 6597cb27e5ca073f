/*
 * Answers two UI queries: a pointer test for a screen position and a keyboard-capture flag.
 */
using UnityEngine;

namespace QuariRen.Input
{
    public interface IUiCapture
    {
        bool IsPointerOverUi(Vector2 screenPosition);

        bool IsKeyboardCaptured { get; }
    }
}
