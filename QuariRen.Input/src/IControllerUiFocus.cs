/*
 * Describes a UI focus target that controller input drives: it reports and toggles focus, takes
 * navigation, submit and cancel, and places a cursor.
 */
using UnityEngine;

namespace QuariRen.Input
{
    public interface IControllerUiFocus
    {
        bool IsFocused { get; }
        void ToggleFocus();

        void Navigate(Vector2 direction);

        void Submit();

        void Cancel();

        void PrepareWorldInput();

        void Relinquish();

        void SetCursor(Vector2 position, bool visible);
    }
}
