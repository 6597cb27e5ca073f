// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// Behaviour, MonoBehaviour and ScriptableObject: the engine messages, gated by enabled and activeInHierarchy.
using System;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (go == null || destroyed || !go.activeInHierarchy) return;
                if (value) Activate(); else Deactivate();
            }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnabled, started;
        internal int order;

        internal override void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                EngineLoop.Send(this, "Awake");
                if (destroyed || !go.activeInHierarchy) return;
            }
            if (enabled && !onEnabled)
            {
                onEnabled = true;
                EngineLoop.Send(this, "OnEnable");
            }
        }

        internal override void Deactivate()
        {
            if (!onEnabled) return;
            onEnabled = false;
            EngineLoop.Send(this, "OnDisable");
        }

        internal override void Teardown(bool wasActive)
        {
            Deactivate();
            destroyed = true;
            if (awoken) EngineLoop.Send(this, "OnDestroy");
        }

        internal override void ResetForClone() { awoken = onEnabled = started = false; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Send(so, "Awake");
            EngineLoop.Send(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            EngineLoop.Send(this, "OnDisable");
            EngineLoop.Send(this, "OnDestroy");
            destroyed = true;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped in this stub, unlike Unity, whose HeaderAttribute keeps it in
        /// a public header field.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        /// <summary>
        /// The tooltip text is dropped here, unlike Unity, which keeps it in a tooltip field.
        /// </summary>
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        /// <summary>
        /// Neither bound is kept here, unlike Unity, whose RangeAttribute exposes them as min and
        /// max fields.
        /// </summary>
        public RangeAttribute(float min, float max) { }
    }
}
