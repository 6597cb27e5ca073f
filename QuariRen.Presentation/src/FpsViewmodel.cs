using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// The parts of one first-person viewmodel that FpsViewmodelFactory builds and FpsCameraRig
    /// drives: the root under the camera, the muzzle with its flash light and flash quad, and the
    /// weapon flashlight with its lens. Parts a weapon lacks stay null.
    /// </summary>
    public sealed class FpsViewmodel
    {
        public GameObject Root;
        public Transform Muzzle;
        public Light MuzzleFlashLight;
        public GameObject MuzzleFlashMesh;
        public Light FlashlightLight;
        public Renderer FlashlightLensRenderer;
    }
}
