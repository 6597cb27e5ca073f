/*
 * Turns the store's status and progress record into a ProfileDisplaySnapshot, and supplies the
 * locale-key helpers that LocalPersistenceView also uses. A null status counts as Restoring.
 */
using QuariRen.Core;
using QuariRen.Platform;

namespace QuariRen.UI
{
    /// <summary>Maps the local store's state and record to the profile display model; pure.</summary>
    public static class LocalPersistenceAdapter
    {
        public static ProfileDisplaySnapshot ToProfileSnapshot(LocalStoreStatus status, LocalProgressRecord record, UiLocale locale)
        {
            LocalStoreState state = status != null ? status.State : LocalStoreState.Restoring;
            // A missing record reads as unavailable once restoring is over; while restoring it
            // still reads as loading.
            string availability = record == null && state != LocalStoreState.Restoring ? "profileAvailability_unavailable" : AvailabilityKey(state);
            // With no record, the snapshot shows level 1, zero XP and progress, a span up to
            // XpForLevel(2), and zero match counts.
            if (record == null)
                return new ProfileDisplaySnapshot(availability, PersistenceKey(state), ReasonKey(status), 1, false, 0L, 0L,
                    LocalProgress.XpForLevel(2), 0L, 0L, 0L, false, locale);

            int level = record.Level;
            bool max = level >= LocalProgress.MaxLevel;
            long floor = LocalProgress.XpForLevel(level);
            // At max level the span is 0. Otherwise, if XpForLevel gave 100 for this level and 250
            // for the next, a total of 160 would show 60 of 150.
            long span = max ? 0L : LocalProgress.XpForLevel(level + 1) - floor;
            // A record without AI stats shows zero matches, wins and losses.
            LocalModeStats ai = record.Ai ?? LocalModeStats.Empty;
            return new ProfileDisplaySnapshot(availability, PersistenceKey(state), ReasonKey(status), level, max, record.TotalXp,
                record.TotalXp - floor, span, ai.Matches, ai.Wins, ai.Losses, record.TrainingCompleted, locale);
        }

        /// <summary>A failing save still leaves the profile ready; only its persistence line differs.</summary>
        internal static string AvailabilityKey(LocalStoreState state)
        {
            // SaveFailed falls through to ready, so a failed save does not change the availability
            // line.
            return state == LocalStoreState.Restoring ? "profileAvailability_loading"
                : state == LocalStoreState.Temporary ? "profileAvailability_temporary" : "profileAvailability_ready";
        }

        internal static string PersistenceKey(LocalStoreState state)
        {
            return state == LocalStoreState.Restoring ? "profilePersistence_pending"
                : state == LocalStoreState.Temporary ? "profilePersistence_none"
                : state == LocalStoreState.SaveFailed ? "profilePersistence_error" : "profilePersistence_saved";
        }

        /// <summary>profileReason_corrupt, _incompatible, _loadFailed, _saveFailed, or "".</summary>
        internal static string ReasonKey(LocalStoreStatus status)
        {
            // A non-empty reason is appended to the prefix, e.g. "corrupt" becomes
            // "profileReason_corrupt".
            return status != null && !string.IsNullOrEmpty(status.Reason) ? "profileReason_" + status.Reason : string.Empty;
        }
    }
}
