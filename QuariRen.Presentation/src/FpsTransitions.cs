using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Headless timer + curve source for the possess/unpossess screen transitions.
    /// Owns no Unity objects: callers overlay the fade and banner using the values this
    /// exposes, and use <see cref="BlendPosition"/>/<see cref="BlendRotation"/> to ease
    /// the camera between its two poses.
    /// </summary>
    public sealed class FpsTransitions
    {
        /// <summary>Built-in durations in seconds.</summary>
        public const float EnterSeconds = 0.4f;
        /// <summary>
        /// Exit is shorter than enter.
        /// </summary>
        public const float ExitSeconds = 0.3f;
        /// <summary>
        /// Death is slower on purpose, so the red fade is fully spent before control is
        /// handed back.
        /// </summary>
        public const float DeathSeconds = 1.2f;
        /// <summary>
        /// This banner is shown only while a death transition is playing.
        /// </summary>
        public const string DeathBanner = "UNIT LOST";

        private FpsTransitionKind kind;
        private float elapsed;

        /// <summary>What is currently playing; <see cref="FpsTransitionKind.None"/> at rest.</summary>
        public FpsTransitionKind Kind => kind;
        /// <summary>True while any transition (enter, exit, or death) is playing.</summary>
        public bool IsActive => kind != FpsTransitionKind.None;
        public bool IsEnter => kind == FpsTransitionKind.Enter;
        public bool IsExit => kind == FpsTransitionKind.Exit;
        public bool IsDeath => kind == FpsTransitionKind.Death;
        /// <summary>
        /// True while a transition owns the camera. Callers use this to freeze look-input
        /// latching.
        /// </summary>
        public bool InputLocked => IsActive;
        /// <summary>Seconds already elapsed in the current transition (0 when idle).</summary>
        public float Elapsed => elapsed;
        /// <summary>Total seconds the current transition runs (0 when idle).</summary>
        public float Duration => Seconds(kind);
        /// <summary>Raw progress through the current transition, clamped to [0,1] (1 when idle).</summary>
        public float Progress => Duration > 0f ? Mathf.Clamp01(elapsed / Duration) : 1f;
        /// <summary><see cref="Progress"/> through <see cref="EaseInOut"/>.</summary>
        public float Eased => EaseInOut(Progress);
        /// <summary>
        /// Overlay alpha in [0,1]: 0 outside a death transition, and the eased progress
        /// within one (0 = unharmed -> 1 = full red).
        /// </summary>
        public float FadeAlpha => IsDeath ? Eased : 0f;
        /// <summary>
        /// The death banner text while death is playing, <c>""</c> for every other kind.
        /// </summary>
        public string BannerText => IsDeath ? DeathBanner : string.Empty;

        /// <summary>The built-in duration for <paramref name="kind"/> (0 for <see cref="FpsTransitionKind.None"/>).</summary>
        public static float Seconds(FpsTransitionKind kind)
        {
            switch (kind)
            {
                case FpsTransitionKind.Enter:
                    return EnterSeconds;
                case FpsTransitionKind.Exit:
                    return ExitSeconds;
                case FpsTransitionKind.Death:
                    return DeathSeconds;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Smoothstep over <paramref name="t"/> clamped to [0,1]: 0 at 0, 1 at 1, with zero
        /// slope at both ends so the blend starts and settles without a pop.
        /// </summary>
        public static float EaseInOut(float t)
        {
            // A NaN or infinite t falls back to the start pose instead of spreading NaN into the
            // camera.
            if (float.IsNaN(t) || float.IsInfinity(t)) return 0f;
            t = Mathf.Clamp01(t);
            // Smoothstep 3t² - 2t³. For example, t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }

        /// <summary>Begins a transition unconditionally, restarting the timer.</summary>
        public void Begin(FpsTransitionKind next)
        {
            // Begin overrides a running transition, including a death. Use TryBegin when a running
            // transition must not be interrupted.
            kind = next;
            elapsed = 0f;
        }

        /// <summary>
        /// Begins a transition only when none is already running, so a click cannot restart
        /// one mid-flight. Returns false (and leaves the running transition untouched) when
        /// one is.
        /// </summary>
        public bool TryBegin(FpsTransitionKind next)
        {
            // While a transition plays, all further requests are refused, not queued.
            if (IsActive) return false;
            Begin(next);
            return true;
        }

        /// <summary>
        /// Advances the current transition by <paramref name="dt"/> seconds. When it reaches
        /// its duration, clears itself back to idle and returns the kind that just completed
        /// (so the caller can apply the deferred handoff exactly once); returns
        /// <see cref="FpsTransitionKind.None"/> otherwise.
        /// </summary>
        public FpsTransitionKind Tick(float dt)
        {
            if (!IsActive) return FpsTransitionKind.None;
            // A zero, negative, NaN or infinite dt leaves the timer where it is, so time never
            // runs backwards.
            if (dt > 0f && !float.IsNaN(dt) && !float.IsInfinity(dt)) elapsed += dt;
            // Beginning the None kind gives a Duration of 0, but IsActive is already false, so it
            // never completes.
            if (elapsed < Duration) return FpsTransitionKind.None;
            var completed = kind;
            // Resets before returning, so each transition reports its completion exactly once.
            kind = FpsTransitionKind.None;
            elapsed = 0f;
            return completed;
        }

        /// <summary>Clears back to idle without reporting a completion.</summary>
        public void Clear()
        {
            // Use Clear to abandon a transition whose deferred handoff must not run.
            kind = FpsTransitionKind.None;
            elapsed = 0f;
        }

        /// <summary>
        /// World position to draw the camera at mid-blend: eased from
        /// <paramref name="from"/> to <paramref name="to"/> at <paramref name="t"/>
        /// (0 = <paramref name="from"/>, 1 = <paramref name="to"/>, clamped).
        /// </summary>
        public static Vector3 BlendPosition(Vector3 from, Vector3 to, float t)
        {
            return Vector3.Lerp(from, to, EaseInOut(t));
        }

        /// <summary>
        /// World rotation to draw the camera at mid-blend: eased from
        /// <paramref name="from"/> to <paramref name="to"/> at <paramref name="t"/>
        /// (0 = <paramref name="from"/>, 1 = <paramref name="to"/>, clamped).
        /// </summary>
        public static Quaternion BlendRotation(Quaternion from, Quaternion to, float t)
        {
            // Slerp takes the shorter arc between the two rotations.
            return Quaternion.Slerp(from, to, EaseInOut(t));
        }
    }
}
