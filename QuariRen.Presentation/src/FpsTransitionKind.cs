/*
 * Declares four first-person transition kinds: None, Enter, Exit and Death, numbered 0 to 3.
 */
using System;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace QuariRen.Presentation
{
    public enum FpsTransitionKind
    {
        None = 0,
        Enter = 1,
        Exit = 2,
        Death = 3
    }
}
