/*
 * Resolve turns a cue id and variant into a clip, or null when the cue is unknown or nothing
 * loads. It looks the cue up in AudioCatalog; music first asks MusicStream, returning the streamed
 * clip when ready and null while pending. Otherwise it tries the recorded asset for that variant,
 * then the cue's variant 0, then a generic asset picked by AssetFor. Found clips are cached by
 * asset path so later calls skip Resources.Load; misses are not cached and are retried on every
 * call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Resolves recorded voices/motors/weapons by filename before falling
    /// back to a generic cue asset. Several recorded variants per cue are
    /// allowed.
    /// </summary>
    public static class OriginalAudioLibrary
    {
        /// <summary>
        /// Keys are asset paths compared ordinally, so they are case-sensitive; only clips that
        /// loaded are stored.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);

        public static AudioClip Resolve(string cueId, int variant)
        {
            if (!AudioCatalog.TryGet(cueId, out AudioCueDefinition definition))
                return null;
            // Music is streamed first. Only states other than Ready and Pending fall through to
            // recorded and generic clips.
            if (definition.Section == AudioCueSection.Music)
            {
                var state = MusicStream.Get(cueId, out var streamed);
                if (state == MusicStreamState.Ready) return streamed;
                if (state == MusicStreamState.Pending) return null;
            }
            // A negative variant is clamped to 0, so cue "X" with variant -2 looks for "X_0".
            string spoken = cueId + "_" + Math.Max(0, variant);
            string spokenAsset = "CCAudio/Recorded/" + spoken;
            // An entry that now compares equal to null, such as a destroyed clip, is loaded again.
            if (!Clips.TryGetValue(spokenAsset, out var spokenClip) || spokenClip == null)
            {
                spokenClip = Resources.Load<AudioClip>(spokenAsset);
                // A missing recorded variant falls back to the cue's `_0`
                // recording before the generic cue asset is used.
                if (spokenClip == null && variant != 0)
                    spokenClip = Resources.Load<AudioClip>("CCAudio/Recorded/" + cueId + "_0");
                // The `_0` fallback is stored under the requested variant's path, so a later call
                // for variant 2 gets it straight from the cache.
                if (spokenClip != null) Clips[spokenAsset] = spokenClip;
            }
            if (spokenClip != null) return spokenClip;
            // With no recording at all, the generic asset is shared by every cue that AssetFor
            // maps to the same name.
            string asset = AssetFor(definition);
            if (!Clips.TryGetValue(asset, out var clip) || clip == null)
            {
                clip = Resources.Load<AudioClip>("CCAudio/" + asset);
                if (clip != null) Clips[asset] = clip;
            }
            return clip;
        }

        /// <summary>
        /// Music picks its asset by Style; weapon, motor and ambience cues use their own id; other
        /// known ids share grouped assets.
        /// </summary>
        private static string AssetFor(AudioCueDefinition cue)
        {
            if (cue.Section == AudioCueSection.Music)
                return cue.Style == "Combat" ? "Original_Combat" : "Original_Recon";
            if (cue.Section == AudioCueSection.Weapon || cue.Section == AudioCueSection.Motor || cue.Section == AudioCueSection.Ambience)
                return cue.Id;
            switch (cue.Id)
            {
                case "UiClick": return "UiClick";
                case "UiPlace":
                case "BuildStart": return "UiPlace";
                case "UiDenied":
                case "LowFunds":
                case "Denied": return "Denied";
                case "YouWin": return "Victory";
                case "GameOver":
                case "UnitLost": return "Defeat";
                case "LowPower":
                case "BaseAttacked":
                case "AllyAttacked":
                case "HarvesterAttacked":
                case "NuclearWarning":
                case "KlaxonAlarm": return "Alarm";
                case "CashRegister":
                case "CratePickup":
                case "StructureSold": return "Pickup";
                case "Thunder": return "Thunder";
                case "RepairBuilding": return "HarvesterDrill";
                case "NewOptions":
                case "RankUp":
                case "OrbitalReady":
                case "Reinforcements":
                case "AirdropInbound":
                case "BuildDone":
                case "UnitReady":
                case "GameStart":
                case "BuildingCaptured": return "Ready";
                default:
                    // Ids not listed fall back on their prefix: "SelectX" gives RadioSelect,
                    // "AttackX" or "ActionX" gives RadioAttack, and anything else gives
                    // RadioOrder.
                    if (cue.Id.StartsWith("Select", StringComparison.Ordinal)) return "RadioSelect";
                    if (cue.Id.StartsWith("Attack", StringComparison.Ordinal) || cue.Id.StartsWith("Action", StringComparison.Ordinal)) return "RadioAttack";
                    return "RadioOrder";
            }
        }
    }
}
