/*
 * Declares three level-of-detail categories: units or vehicles, small props and buildings,
 * numbered 0 to 2.
 */
using QuariRen.Core;
using UnityEngine;
using Mathf = UnityEngine.Mathf;
using MeshRenderer = UnityEngine.MeshRenderer;
using Renderer = UnityEngine.Renderer;
using Vector3 = UnityEngine.Vector3;

namespace QuariRen.Presentation
{
    public enum LodCategory
    {
        UnitOrVehicle = 0,
        SmallProp = 1,
        Building = 2
    }
}
