// Part of the plain Unity stand-in, written from the game's calls: no animation is played; an
// animator holds its parameters, gradients and curves hold their keys.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        private readonly float time, value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public struct GradientColorKey
    {
        private readonly Color color;
        private readonly float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        private readonly float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        private GradientColorKey[] colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class RuntimeAnimatorController : Object { }

    public enum AnimatorControllerParameterType { Float = 1, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public AnimatorControllerParameterType type { get; }
        public int nameHash { get; }
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; }
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }

        // No controller asset exists, so no controller declares a parameter.
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        public static int StringToHash(string name) => Shader.PropertyToID(name);

        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => floats[id] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(int id) => bools.TryGetValue(id, out bool b) && b;
        public void SetTrigger(int id) => bools[id] = true;
        public void ResetTrigger(int id) => bools[id] = false;
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
