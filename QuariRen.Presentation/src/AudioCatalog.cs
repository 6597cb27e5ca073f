/*
 * Holds a fixed, in-code table of audio cue definitions plus per-group defaults, and answers
 * lookups by position or by id. The table is a static array. A static constructor copies it into
 * an ordinal dictionary keyed by each entry's Id, so Get reads the array in declaration order
 * while TryGet uses the dictionary. The other methods use switch statements to map an AudioGroup
 * value to a default level, a mixer group name or a mixer parameter name, with a fallback for any
 * unlisted value. The array and dictionary are written only during type initialization, so no
 * setup call is needed.
 */
using System;
using System.Collections.Generic;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Deterministic, clip-free catalog of audio cue definitions.
    /// </summary>
    public static class AudioCatalog
    {
        /// <summary>
        /// These are const fields, so assemblies compiled against them copy the values in at build
        /// time, and those callers must be rebuilt to see a change. Several of them (DuckRatio,
        /// DuckRelease, SfxDuckAttack, BudgetWindow, MusicCrossfade, MaxHearingDistance) are also
        /// passed as plain arguments in the Definitions table, so editing one also changes those
        /// cue entries.
        /// </summary>
        public const float DuckRatio = 0.35f;
        public const float DuckAttack = 0.15f;
        public const float DuckRelease = 0.70f;
        public const float VoiceDuckHold = 2.2f;
        public const float SfxDuckRatio = 0.60f;
        public const float SfxDuckAttack = 0.05f;
        public const float SfxDuckRelease = 0.60f;
        public const float SfxDuckHold = 1.2f;
        public const float DefaultSfxPitchJitter = 0.06f;
        public const float DefaultSfxVolumeJitter = 0.08f;
        /// <summary>
        /// Reused as an argument by CratePickup, Cannon and Explosion, in the same position where
        /// other entries pass literals such as 90f or 250f.
        /// </summary>
        public const float MaxHearingDistance = 140f;
        public const float RollOffMinDistance = 15f;
        /// <summary>
        /// Referenced by RepairBuilding, CashRegister, UiPlace, UiDenied and Snow, and not always
        /// in the same argument position, so a change here moves all of those entries at once.
        /// </summary>
        public const float BudgetWindow = 0.20f;
        public const int Pool3DSize = 16;
        public const int Pool2DSize = 8;
        public const int MaxBudgetPerWindow = 8;
        public const int MaxScheduled = 32;
        /// <summary>
        /// Also supplies one argument of each Select voice cue (infantry, vehicle, dog, engineer,
        /// medic), so retuning it alters those entries too.
        /// </summary>
        public const float MusicCrossfade = 1.8f;
        public const float MusicStopFade = 1.2f;
        public const float AmbienceFade = 2.0f;
        public const float CombatMusicHold = 15f;

        /// <summary>
        /// Entries are positional constructor calls, and their order sets the index that Get and
        /// Count expose, so inserting or removing one shifts every later index. This field must
        /// stay declared above ById. Static field initializers run in textual order, and ById's
        /// initializer reads Definitions.Length, which would hit a null array and make the type
        /// initializer throw. Music entries add two trailing strings, the last shared by tracks of
        /// the same kind ("PeaceTime" or "Combat"). Shorter entries leave their remaining values to
        /// the AudioCueDefinition constructor.
        /// </summary>
        static readonly AudioCueDefinition[] Definitions =
        {
            new AudioCueDefinition("GameStart", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, 0f, AudioPriority.High, 1),
            new AudioCueDefinition("BuildStart", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 1.5f, AudioPriority.High, 1),
            new AudioCueDefinition("BuildDone", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 1f, AudioPriority.High, 2),
            new AudioCueDefinition("UnitReady", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 1.5f, AudioPriority.High, 2),
            new AudioCueDefinition("UnitLost", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 2.5f, AudioPriority.High, 2),
            new AudioCueDefinition("BaseAttacked", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 12f, AudioPriority.High, 2),
            new AudioCueDefinition("HarvesterAttacked", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 12f, AudioPriority.High, 2),
            new AudioCueDefinition("LowFunds", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 3f, AudioPriority.High, 2),
            new AudioCueDefinition("Denied", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 2f, AudioPriority.High, 1),
            new AudioCueDefinition("NewOptions", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 5f, AudioPriority.High, 1),
            new AudioCueDefinition("Reinforcements", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 5f, AudioPriority.High, 2),
            new AudioCueDefinition("BuildingCaptured", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 2f, AudioPriority.High, 2),
            new AudioCueDefinition("GameOver", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 3f, AudioPriority.High, 1),
            new AudioCueDefinition("YouWin", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 3f, AudioPriority.High, 1),
            new AudioCueDefinition("AllyAttacked", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 12f, AudioPriority.High, 2),
            new AudioCueDefinition("LowPower", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 15f, AudioPriority.High, 2),
            new AudioCueDefinition("OrbitalReady", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 5f, AudioPriority.High, 1),
            new AudioCueDefinition("NuclearWarning", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 5f, AudioPriority.High, 1),
            new AudioCueDefinition("AirdropInbound", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 4f, AudioPriority.High, 1),
            new AudioCueDefinition("StructureSold", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 1f, AudioPriority.High, 2),
            new AudioCueDefinition("RankUp", AudioCueSection.Cue, AudioGroup.Voice, 1.00f, 1f, 0f, 0.5f, AudioPriority.High, 1),
            new AudioCueDefinition("CratePickup", AudioCueSection.Cue, AudioGroup.Sfx, 0.85f, 1f, MaxHearingDistance, 0.5f),
            new AudioCueDefinition("Thunder", AudioCueSection.Cue, AudioGroup.Ambient, 0.50f, 0.9f, 0f, 18f),
            new AudioCueDefinition("RepairBuilding", AudioCueSection.Cue, AudioGroup.Sfx, 0.80f, 1f, 0f, BudgetWindow),
            new AudioCueDefinition("CashRegister", AudioCueSection.Cue, AudioGroup.Ui, 0.75f, 1f, 0f, BudgetWindow),
            new AudioCueDefinition("KlaxonAlarm", AudioCueSection.Cue, AudioGroup.Sfx, 0.90f, 1f, 250f, 3f),
            new AudioCueDefinition("UiClick", AudioCueSection.Cue, AudioGroup.Ui, 0.45f, 1f, 0f, SfxDuckAttack),
            new AudioCueDefinition("UiPlace", AudioCueSection.Cue, AudioGroup.Ui, DuckRelease, 1f, 0f, BudgetWindow),
            new AudioCueDefinition("UiDenied", AudioCueSection.Cue, AudioGroup.Ui, 0.60f, 1f, 0f, BudgetWindow),
            new AudioCueDefinition("OrderInfantry", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, 1.2f, AudioPriority.High, 4),
            new AudioCueDefinition("OrderVehicle", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, 1.2f, AudioPriority.High, 4),
            new AudioCueDefinition("AttackInfantry", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, 1.2f, AudioPriority.High, 4),
            new AudioCueDefinition("AttackVehicle", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, 1.2f, AudioPriority.High, 4),
            new AudioCueDefinition("SelectInfantry", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, MusicCrossfade, AudioPriority.High, 4),
            new AudioCueDefinition("SelectVehicle", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, MusicCrossfade, AudioPriority.High, 4),
            new AudioCueDefinition("OrderDog", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, 1.2f, AudioPriority.High, 3),
            new AudioCueDefinition("AttackDog", AudioCueSection.Cue, AudioGroup.Voice, 0.90f, 1f, 0f, 1.2f, AudioPriority.High, 3),
            new AudioCueDefinition("SelectDog", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, MusicCrossfade, AudioPriority.High, 3),
            new AudioCueDefinition("SelectEngineer", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, MusicCrossfade, AudioPriority.High, 4),
            new AudioCueDefinition("OrderEngineer", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, 1.2f, AudioPriority.High, 4),
            new AudioCueDefinition("ActionEngineer", AudioCueSection.Cue, AudioGroup.Voice, 0.90f, 1f, 0f, 1.2f, AudioPriority.High, 4),
            new AudioCueDefinition("SelectMedic", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, MusicCrossfade, AudioPriority.High, 4),
            new AudioCueDefinition("OrderMedic", AudioCueSection.Cue, AudioGroup.Voice, 0.85f, 1f, 0f, 1.2f, AudioPriority.High, 4),
            new AudioCueDefinition("ActionMedic", AudioCueSection.Cue, AudioGroup.Voice, 0.90f, 1f, 0f, 1.2f, AudioPriority.High, 4),
            new AudioCueDefinition("Bullets", AudioCueSection.Weapon, AudioGroup.Sfx, 0.50f, 1f, 90f, 0f, AudioPriority.Low, 3),
            new AudioCueDefinition("Cannon", AudioCueSection.Weapon, AudioGroup.Sfx, 0.90f, 1f, MaxHearingDistance, 0f, AudioPriority.Low, 3),
            new AudioCueDefinition("Rockets", AudioCueSection.Weapon, AudioGroup.Sfx, 0.75f, 1f, 130f, 0f, AudioPriority.Low, 3),
            new AudioCueDefinition("AARockets", AudioCueSection.Weapon, AudioGroup.Sfx, DuckRelease, 1f, 130f, 0f, AudioPriority.Low),
            new AudioCueDefinition("Grenade", AudioCueSection.Weapon, AudioGroup.Sfx, 0.80f, 1f, 110f, 0f, AudioPriority.Low),
            new AudioCueDefinition("Flame", AudioCueSection.Weapon, AudioGroup.Sfx, 0.75f, 1f, 100f, 0f, AudioPriority.Low),
            new AudioCueDefinition("Bomb", AudioCueSection.Weapon, AudioGroup.Sfx, 0.95f, 1f, 180f, 0f, AudioPriority.Normal, 1, null, null, null, null, true),
            new AudioCueDefinition("OrbitalLance", AudioCueSection.Weapon, AudioGroup.Sfx, 0.95f, 1f, 220f, 0f, AudioPriority.Normal, 1, null, null, null, null, true),
            new AudioCueDefinition("Explosion", AudioCueSection.Weapon, AudioGroup.Sfx, 0.90f, 1f, MaxHearingDistance, 0f, AudioPriority.Normal, 3, null, null, null, null, true),
            new AudioCueDefinition("Tank", AudioCueSection.Motor, AudioGroup.Ambient, DuckRatio, 1f, 95f, 0f, AudioPriority.Low, 1),
            new AudioCueDefinition("Helicopter", AudioCueSection.Motor, AudioGroup.Ambient, 0.50f, 1f, 110f, 0f, AudioPriority.Low, 1),
            new AudioCueDefinition("Jet", AudioCueSection.Motor, AudioGroup.Ambient, 0.45f, 1f, 120f, 0f, AudioPriority.Low, 1),
            new AudioCueDefinition("HarvesterDrill", AudioCueSection.Motor, AudioGroup.Ambient, 0.55f, 1f, 85f, 0f, AudioPriority.Low, 1),
            new AudioCueDefinition("Rain", AudioCueSection.Ambience, AudioGroup.Ambient, 0.18f, 0.98f, 0f, 0f, AudioPriority.Low, 1),
            new AudioCueDefinition("Snow", AudioCueSection.Ambience, AudioGroup.Ambient, BudgetWindow, 0.95f, 0f, 0f, AudioPriority.Low, 1),
            new AudioCueDefinition("Night", AudioCueSection.Ambience, AudioGroup.Ambient, 0.22f, 1f, 0f, 0f, AudioPriority.Low, 1),
            new AudioCueDefinition("Wind", AudioCueSection.Ambience, AudioGroup.Ambient, 0.18f, 0.95f, 0f, 0f, AudioPriority.Low, 1),
            new AudioCueDefinition("Crystals", AudioCueSection.Ambience, AudioGroup.Ambient, DuckRatio, 1f, 70f, 0f, AudioPriority.Low, 1),

            new AudioCueDefinition("Music.PeaceTime.1", AudioCueSection.Music, AudioGroup.Music, 0.45f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Crossing the Chasm \u2014 Kevin MacLeod", "PeaceTime"),
            new AudioCueDefinition("Music.PeaceTime.2", AudioCueSection.Music, AudioGroup.Music, 0.45f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Ossuary 6 - Air \u2014 Kevin MacLeod", "PeaceTime"),
            new AudioCueDefinition("Music.PeaceTime.3", AudioCueSection.Music, AudioGroup.Music, 0.45f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Deep Haze \u2014 Kevin MacLeod", "PeaceTime"),
            new AudioCueDefinition("Music.PeaceTime.4", AudioCueSection.Music, AudioGroup.Music, 0.45f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Movement Proposition \u2014 Kevin MacLeod", "PeaceTime"),
            new AudioCueDefinition("Music.Combat.1", AudioCueSection.Music, AudioGroup.Music, 0.50f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Five Armies \u2014 Kevin MacLeod", "Combat"),
            new AudioCueDefinition("Music.Combat.2", AudioCueSection.Music, AudioGroup.Music, 0.50f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Volatile Reaction \u2014 Kevin MacLeod", "Combat"),
            new AudioCueDefinition("Music.Combat.3", AudioCueSection.Music, AudioGroup.Music, 0.45f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Clash Defiant \u2014 Kevin MacLeod", "Combat"),
            new AudioCueDefinition("Music.Combat.4", AudioCueSection.Music, AudioGroup.Music, 0.50f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Prelude and Action \u2014 Kevin MacLeod", "Combat"),
            new AudioCueDefinition("Music.Combat.5", AudioCueSection.Music, AudioGroup.Music, 0.50f, 1f, 0f, 0f, AudioPriority.Normal, 1, "Grave Blow \u2014 Kevin MacLeod", "Combat")
        };

        /// <summary>
        /// Capacity is preset to the array length, so filling it in the static constructor needs no
        /// resize. StringComparer.Ordinal makes lookups exact and case-sensitive, so "gamestart"
        /// does not find "GameStart".
        /// </summary>
        static readonly Dictionary<string, AudioCueDefinition> ById = new Dictionary<string, AudioCueDefinition>(Definitions.Length, StringComparer.Ordinal);

        /// <summary>
        /// Runs once, after the field initializers above and before any static member of the class
        /// is first used. Entries are copied in array order through the indexer, which does not
        /// throw on a repeated key, unlike Add. If two entries ever share an Id, the later one
        /// replaces the earlier in the dictionary, while both stay reachable through Get.
        /// </summary>
        static AudioCatalog()
        {
            for (int i = 0; i < Definitions.Length; i++)
            {
                ById[Definitions[i].Id] = Definitions[i];
            }
        }

        /// <summary>
        /// Counts table entries, not distinct ids, so it can exceed what TryGet can resolve. Valid
        /// indices for Get run from 0 to Count - 1.
        /// </summary>
        public static int Count { get { return Definitions.Length; } }

        /// <summary>
        /// Returns the cue definition at the given index, or null when the
        /// index is out of range.
        /// </summary>
        public static AudioCueDefinition Get(int index)
        {
            // Get(-1) and Get(Count) both return null rather than throwing, while Get(0) returns
            // GameStart, the first row of the table.
            if (index < 0 || index >= Definitions.Length) return null;
            // Returns the instance held in the array, so every call with the same index yields the
            // same object reference.
            return Definitions[index];
        }

        /// <summary>
        /// Looks up a cue by exact Id in the dictionary built by the static constructor. The out
        /// value is null whenever the result is false.
        /// </summary>
        public static bool TryGet(string id, out AudioCueDefinition definition)
        {
            // Dictionary.TryGetValue throws ArgumentNullException on a null key, so null is
            // handled here first. An empty string is rejected the same way.
            if (string.IsNullOrEmpty(id)) { definition = null; return false; }
            // Matching is ordinal, so "Music.Combat.1" is found but "music.combat.1", or an id
            // with a trailing space, is not.
            return ById.TryGetValue(id, out definition);
        }

        /// <summary>
        /// Returns a fixed linear level per group, from 0.55f for Music up to 0.90f for Voice. Any
        /// value not listed, such as an integer cast to AudioGroup, falls through to default.
        /// </summary>
        public static float DefaultGroupVolume(AudioGroup group)
        {
            switch (group)
            {
                case AudioGroup.Master: return 0.85f;
                case AudioGroup.Music: return 0.55f;
                case AudioGroup.Voice: return 0.90f;
                case AudioGroup.Sfx: return 0.80f;
                case AudioGroup.Ambient: return 0.60f;
                case AudioGroup.Ui: return 0.80f;
                // The fallback is 1f, the highest value this method returns, so an unlisted group
                // gets full level rather than silence.
                default: return 1f;
            }
        }

        /// <summary>
        /// The returned names do not always match the enum member spelling: Sfx gives "SFX" and Ui
        /// gives "UI", so ToString() cannot stand in for this method. Unlisted values get an empty
        /// string.
        /// </summary>
        public static string MixerGroupName(AudioGroup group)
        {
            switch (group)
            {
                case AudioGroup.Master: return "Master";
                case AudioGroup.Music: return "Music";
                case AudioGroup.Voice: return "Voice";
                case AudioGroup.Sfx: return "SFX";
                case AudioGroup.Ambient: return "Ambient";
                case AudioGroup.Ui: return "UI";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Each name follows the pattern "CC_" + group + "Volume", with Sfx and Ui spelled "Sfx"
        /// and "Ui", unlike MixerGroupName's "SFX" and "UI". Unlisted groups get an empty string.
        /// </summary>
        public static string MixerVolumeParameter(AudioGroup group)
        {
            switch (group)
            {
                case AudioGroup.Master: return "CC_MasterVolume";
                case AudioGroup.Music: return "CC_MusicVolume";
                case AudioGroup.Voice: return "CC_VoiceVolume";
                case AudioGroup.Sfx: return "CC_SfxVolume";
                case AudioGroup.Ambient: return "CC_AmbientVolume";
                case AudioGroup.Ui: return "CC_UiVolume";
                default: return string.Empty;
            }
        }
    }
}
