// Part of the plain Unity stand-in, written from the game's calls: no animation is played; an
// animator holds the bools and triggers the game reads back; curves and gradients keep nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) { }
    }

    public sealed class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public sealed class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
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
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; }
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }

        // No controller asset exists, so no controller declares a parameter.
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        public static int StringToHash(string name) => Shader.PropertyToID(name);

        public void SetFloat(int id, float value) { }
        public void SetFloat(int id, float value, float dampTime, float deltaTime) { }
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(int id) => bools.TryGetValue(id, out bool b) && b;
        public void SetTrigger(int id) => bools[id] = true;
        public void ResetTrigger(int id) => bools[id] = false;
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
