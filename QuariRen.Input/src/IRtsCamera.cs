/*
 * Camera contract that converts between screen points and WorldPosition, each Try method returning
 * a bool with its result in an out parameter, and that accepts pan, rotation, zoom and target
 * changes.
 */
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Input
{
    public interface IRtsCamera
    {
        bool TryScreenToGround(Vector2 screenPosition, out WorldPosition worldPosition);

        bool TryWorldToScreen(WorldPosition worldPosition, out Vector2 screenPosition);

        void ApplyPan(Vector2 moveDelta, float deltaTime);

        void ApplyRotation(float yawDeltaDegrees);

        void ApplyZoom(float zoomDelta);

        void SetTarget(Vector3 worldTarget);
    }
}
