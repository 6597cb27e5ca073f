using UnityEngine;
using QuariRen.Core;

namespace QuariRen.Input
{
    /// <summary>
    /// Stance defaults to Aggressive (autonomous) when an intent is built without one.
    /// </summary>
    public readonly struct DesktopIntent
    {
        public DesktopIntentKind Kind { get; }
        public UnitStance Stance { get; }

        public DesktopIntent(DesktopIntentKind kind, UnitStance stance = UnitStance.Aggressive)
        {
            Kind = kind;
            Stance = stance;
        }
    }
}
