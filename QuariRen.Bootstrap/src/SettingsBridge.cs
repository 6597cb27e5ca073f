using System;
using QuariRen.Core;
using QuariRen.Platform;
using QuariRen.Presentation;
using QuariRen.UI;

namespace QuariRen.Bootstrap
{
    // Routes the HUD settings surface (language and volumes) through the profile-owned store
    // and a runtime volume sink.
    //
    // Slider drags apply through the runtime sink live, write into LocalStore at once,
    // and reach disk only after ≥0.75 s of idle: rapid drags cost one flush.
    public sealed class SettingsBridge
    {
        public const double FlushIdleSeconds = 0.75;

        private readonly LocalStore store;
        private readonly IVolumeSink sink;
        private bool dirty;
        private double lastChange;

        public SettingsBridge(LocalStore store, IVolumeSink sink)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            // The sink may be null. Volume changes are then stored without any live audio update.
            this.sink = sink;
        }

        public bool HasUnflushedChanges { get { return dirty; } }

        public long Flushes { get; private set; }

        public LocalSettings Current
        {
            get
            {
                return store.Record != null && store.Record.Settings != null
                    ? store.Record.Settings
                    : LocalSettings.Default;
            }
        }

        public static int PerMille(LocalSettings s, AudioGroup group)
        {
            switch (group)
            {
                case AudioGroup.Master: return s.MasterVolume;
                case AudioGroup.Music: return s.MusicVolume;
                case AudioGroup.Voice: return s.VoiceVolume;
                case AudioGroup.Sfx: return s.SfxVolume;
                case AudioGroup.Ambient: return s.AmbientVolume;
                // An unknown group reads as full volume (1000), matching GetVolume's 1f for groups
                // that are not persisted.
                default: return 1000;
            }
        }

        public static LocalSettings With(LocalSettings s, AudioGroup group, int perMille)
        {
            int master = s.MasterVolume, music = s.MusicVolume, voice = s.VoiceVolume,
                sfx = s.SfxVolume, ambient = s.AmbientVolume;
            switch (group)
            {
                case AudioGroup.Master: master = perMille; break;
                case AudioGroup.Music: music = perMille; break;
                case AudioGroup.Voice: voice = perMille; break;
                case AudioGroup.Sfx: sfx = perMille; break;
                case AudioGroup.Ambient: ambient = perMille; break;
                // An unknown group returns the same settings instance, so callers see no change
                // and do not mark the store dirty.
                default: return s;
            }
            return new LocalSettings(s.Locale, master, music, voice, sfx, ambient);
        }

        public static UiLocale ToUiLocale(string locale)
        {
            // Anything but a stored "ro" displays in English.
            return string.Equals(locale, "ro", StringComparison.Ordinal) ? UiLocale.Ro : UiLocale.En;
        }

        // Applies the persisted settings to the live adapter + audio sink (boot).
        public void ApplyStoredToRuntime()
        {
            LocalSettings s = Current;
            LocaleAdapter.CurrentLocale = ToUiLocale(s.Locale);
            if (sink == null)
            {
                return;
            }
            // A sink that refuses one group does not stop the other groups.
            foreach (AudioGroup group in PersistedGroups)
            {
                try
                {
                    sink.SetGroupVolumePerMille(group, PerMille(s, group));
                }
                catch
                {
                }
            }
        }

        public string GetLocale()
        {
            return LocaleAdapter.CurrentLocale == UiLocale.Ro ? "ro" : "en";
        }

        public void SetLocale(string locale, double now)
        {
            // Any locale other than "en" or "ro" is ignored.
            if (!string.Equals(locale, "en", StringComparison.Ordinal)
                && !string.Equals(locale, "ro", StringComparison.Ordinal))
            {
                return;
            }
            LocaleAdapter.CurrentLocale = ToUiLocale(locale);
            LocalSettings current = Current;
            // A store that already holds the locale is not rewritten, so no flush is scheduled.
            if (string.Equals(current.Locale, locale, StringComparison.Ordinal))
            {
                return;
            }
            if (store.TryApplySettings(new LocalSettings(
                    locale,
                    current.MasterVolume,
                    current.MusicVolume,
                    current.VoiceVolume,
                    current.SfxVolume,
                    current.AmbientVolume)))
            {
                MarkDirty(now);
            }
        }

        public float GetVolume(AudioGroup group)
        {
            if (Array.IndexOf(PersistedGroups, group) < 0)
            {
                return 1f;
            }
            return (float)LocalSettings.VolumeToUnit(PerMille(Current, group));
        }

        public void SetVolume(AudioGroup group, float unit, double now)
        {
            if (Array.IndexOf(PersistedGroups, group) < 0)
            {
                return;
            }
            if (float.IsNaN(unit) || float.IsInfinity(unit))
            {
                return;
            }
            // The clamp runs before conversion, so -0.5 stores 0 and 1.7 stores the full-scale
            // value.
            int perMille = LocalSettings.VolumeFromUnit(Math.Max(0d, Math.Min(1d, unit)));
            // A sink refusal neither corrupts the profile state nor stops the setting
            // from being stored.
            try
            {
                // The live sink is updated before the equality check, so a drag always reaches the
                // audio even when the stored value is unchanged.
                sink?.SetGroupVolumePerMille(group, perMille);
            }
            catch
            {
            }
            LocalSettings current = Current;
            if (PerMille(current, group) == perMille)
            {
                return;
            }
            if (store.TryApplySettings(With(current, group, perMille)))
            {
                MarkDirty(now);
            }
        }

        private void MarkDirty(double now)
        {
            dirty = true;
            lastChange = now;
        }

        // Flushes once when ≥0.75 s passed since the last change; never re-flushes an
        // unchanged state.
        public bool FlushIfIdle(double now)
        {
            // Non-finite time never flushes. Dirty state stays pending until a finite idle time or
            // FlushNow.
            if (!dirty || !CoreLimits.Finite(now) || now - lastChange < FlushIdleSeconds)
            {
                return false;
            }
            // lastChange is reset before flushing, so a failed flush waits another 0.75 s before
            // the next try.
            lastChange = now;
            return FlushNow();
        }

        public bool FlushNow()
        {
            if (!dirty)
            {
                return false;
            }
            // The counter counts attempts, including flushes that fail. dirty stays set on
            // failure, so a later call retries.
            Flushes++;
            bool ok = store.Flush();
            if (ok)
            {
                dirty = false;
            }
            return ok;
        }

        public static readonly AudioGroup[] PersistedGroups =
        {
            AudioGroup.Master, AudioGroup.Music, AudioGroup.Voice, AudioGroup.Sfx, AudioGroup.Ambient
        };
    }
}
