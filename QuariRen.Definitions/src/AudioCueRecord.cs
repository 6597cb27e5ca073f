/*
 * Holds one immutable audio cue definition. The constructor checks every numeric argument, the
 * required identifiers and the asset id array before it assigns any property, so every constructed
 * instance meets those checks. The caller's asset id array is copied and wrapped read-only, so
 * later changes to that array do not reach RobloxAssetIds. Is2D is derived from the group, and the
 * clip members return fixed values.
 */
using System;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    public sealed class AudioCueRecord
    {
        /// <summary>
        /// Read-only view over a private copy of the asset ids, whose count always equals
        /// SourceVariants.
        /// </summary>
        private readonly ReadOnlyCollection<string> _robloxAssetIds;

        public AudioCueRecord(
            string id,
            AudioCueSectionId section,
            AudioCueGroupId group,
            float volume,
            float pitch,
            float range,
            float cooldown,
            AudioCuePriorityId priority,
            int sourceVariants,
            string title,
            string style,
            string sourceStyle,
            string sourceTable,
            string sourceKey,
            string[] robloxAssetIds,
            string assetFile,
            string robloxFallback)
        {
            // All checks run before any assignment, so bad input throws before any property is
            // set. Title, Style, SourceStyle, AssetFile and RobloxFallback are never checked and
            // may be null or empty.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("Audio cue id must be non-null and non-empty.", "id");

            // NaN fails every comparison, so `volume < 0f` alone would let it through; hence the
            // explicit NaN test. Zero volume is accepted.
            if (float.IsNaN(volume) || float.IsInfinity(volume) || volume < 0f)
                throw new ArgumentOutOfRangeException("volume", volume, "Audio cue volume must be finite and non-negative.");

            // Unlike volume, range and cooldown, pitch of exactly 0 is rejected; only values above
            // zero pass.
            if (float.IsNaN(pitch) || float.IsInfinity(pitch) || pitch <= 0f)
                throw new ArgumentOutOfRangeException("pitch", pitch, "Audio cue pitch must be finite and greater than zero.");

            if (float.IsNaN(range) || float.IsInfinity(range) || range < 0f)
                throw new ArgumentOutOfRangeException("range", range, "Audio cue range must be finite and non-negative.");

            if (float.IsNaN(cooldown) || float.IsInfinity(cooldown) || cooldown < 0f)
                throw new ArgumentOutOfRangeException("cooldown", cooldown, "Audio cue cooldown must be finite and non-negative.");

            if (sourceVariants < 1)
                throw new ArgumentOutOfRangeException("sourceVariants", sourceVariants, "Audio cue source variant count must be at least one.");

            if (robloxAssetIds == null)
                throw new ArgumentException("Audio cue roblox asset id array must be non-null.", "robloxAssetIds");

            // For example, sourceVariants 3 with two ids throws here. The entries themselves are
            // not checked, so null or empty ids pass.
            if (robloxAssetIds.Length != sourceVariants)
                throw new ArgumentException("Audio cue roblox asset id count must match the source variant count.", "robloxAssetIds");

            if (string.IsNullOrEmpty(sourceTable))
                throw new ArgumentException("Audio cue source table must be non-null and non-empty.", "sourceTable");

            if (string.IsNullOrEmpty(sourceKey))
                throw new ArgumentException("Audio cue source key must be non-null and non-empty.", "sourceKey");

            Id = id;
            Section = section;
            Group = group;
            Volume = volume;
            Pitch = pitch;
            Range = range;
            Cooldown = cooldown;
            Priority = priority;
            SourceVariants = sourceVariants;
            Title = title;
            Style = style;
            SourceStyle = sourceStyle;
            SourceTable = sourceTable;
            SourceKey = sourceKey;
            AssetFile = assetFile;
            RobloxFallback = robloxFallback;
            // Cloning means later writes into the caller's array do not change this record.
            _robloxAssetIds = new ReadOnlyCollection<string>((string[])robloxAssetIds.Clone());
        }

        public string Id { get; }
        public AudioCueSectionId Section { get; }
        public AudioCueGroupId Group { get; }
        public float Volume { get; }
        public float Pitch { get; }
        public float Range { get; }
        public float Cooldown { get; }
        public AudioCuePriorityId Priority { get; }
        public int SourceVariants { get; }
        public string Title { get; }
        public string Style { get; }
        public string SourceStyle { get; }
        public string SourceTable { get; }
        public string SourceKey { get; }
        public string AssetFile { get; }
        public string RobloxFallback { get; }
        public System.Collections.Generic.IReadOnlyList<string> RobloxAssetIds { get { return _robloxAssetIds; } }
        /// <summary>
        /// True only for the Voice and Ui groups; every other group gives false.
        /// </summary>
        public bool Is2D { get { return Group == AudioCueGroupId.Voice || Group == AudioCueGroupId.Ui; } }
        /// <summary>
        /// Returns Unavailable for every record, whatever the constructor received.
        /// </summary>
        public AudioClipStatus ClipStatus { get { return AudioClipStatus.Unavailable; } }
        /// <summary>
        /// Always false for every record, like ClipStatus.
        /// </summary>
        public bool UnityClipAvailable { get { return false; } }
    }
}
