using QuariRen.Core;
using QuariRen.Platform;

namespace QuariRen.UI
{
    /// <summary>Maps the local store's state and record to the profile display model; pure.</summary>
    public static class LocalPersistenceAdapter
    {
        public static ProfileDisplaySnapshot ToProfileSnapshot(LocalStoreStatus status, LocalProgressRecord record, UiLocale locale)
        {
            bool restoring = status == null || status.State == LocalStoreState.Restoring;
            bool ready = !restoring && status.State == LocalStoreState.Ready && record != null;
            string availability = restoring ? "profileAvailability_loading"
                : ready ? "profileAvailability_ready" : "profileAvailability_unavailable";
            string persistence = restoring ? "profilePersistence_pending"
                : ready ? "profilePersistence_saved" : "profilePersistence_none";
            if (record == null)
                return new ProfileDisplaySnapshot(availability, persistence, 1, false, 0L, 0L,
                    LocalProgress.XpForLevel(2), 0L, 0L, 0L, false, locale);

            int level = record.Level;
            bool max = level >= LocalProgress.MaxLevel;
            long floor = LocalProgress.XpForLevel(level);
            long span = max ? 0L : LocalProgress.XpForLevel(level + 1) - floor;
            LocalModeStats ai = record.Ai ?? LocalModeStats.Empty;
            return new ProfileDisplaySnapshot(availability, persistence, level, max, record.TotalXp,
                record.TotalXp - floor, span, ai.Matches, ai.Wins, ai.Losses, record.TrainingCompleted, locale);
        }
    }
}
