using UnityEngine;
using QuariRen.Core;

namespace QuariRen.Input
{
    /// <summary>
    /// Stance defaults to Autonomous when an intent is built without one.
    /// </summary>
    public readonly struct DesktopIntent
    {
        public DesktopIntentKind Kind { get; }
        public UnitStance Stance { get; }

        public DesktopIntent(DesktopIntentKind kind, UnitStance stance = UnitStance.Autonomous)
        {
            Kind = kind;
            Stance = stance;
        }
    }
}
