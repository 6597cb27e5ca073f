/*
 * Holds the fixed settings of one audio cue, set once in the constructor and read-only afterwards.
 * Two values are derived rather than passed in: whether the cue plays in 2D comes from its group,
 * and the per-play pitch and volume jitter is filled in with defaults for gameplay SFX.
 */
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed class AudioCueDefinition
    {
        public string Id { get; }
        public AudioCueSection Section { get; }
        public AudioGroup Group { get; }
        public float Volume { get; }
        public float Pitch { get; }
        public float Range { get; }
        public float Cooldown { get; }
        public AudioPriority Priority { get; }
        public int SourceVariants { get; }
        public bool Is2D { get; }
        public string Title { get; }
        public string Style { get; }
        public float PitchJitter { get; }
        public float VolumeJitter { get; }
        public bool Heavy { get; }

        public AudioCueDefinition(string id, AudioCueSection section, AudioGroup group, float volume, float pitch, float range, float cooldown, AudioPriority priority = AudioPriority.Normal, int sourceVariants = 1, string title = null, string style = null, float? pitchJitter = null, float? volumeJitter = null, bool heavy = false)
        {
            Id = id;
            Section = section;
            Group = group;
            Volume = volume;
            Pitch = pitch;
            Range = range;
            Cooldown = cooldown;
            Priority = priority;
            SourceVariants = sourceVariants;
            // Voice and Ui cues are marked 2D; every other group is not.
            Is2D = group == AudioGroup.Voice || group == AudioGroup.Ui;
            Title = title;
            Style = style;
            // Per-play micro pitch / volume variation is applied only to gameplay SFX; every other
            // group gets none.
            bool sfxLike = group == AudioGroup.Sfx;
            // A null jitter falls back to 0.06 for pitch and 0.08 for volume, and a negative value
            // is clamped to 0, so passing -0.1 yields no jitter.
            PitchJitter = sfxLike ? Mathf.Max(0f, pitchJitter ?? 0.06f) : 0f;
            VolumeJitter = sfxLike ? Mathf.Max(0f, volumeJitter ?? 0.08f) : 0f;
            Heavy = heavy;
        }
    }
}
