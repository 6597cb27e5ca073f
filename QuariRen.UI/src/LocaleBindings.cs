namespace QuariRen.UI
{
    /// <summary>Maps the alert monitor's cue ids to their localized toast/banner text.</summary>
    public static class LocaleBindings
    {
        /// <summary>Null for a cue that carries no text; callers then fall back or skip the toast.</summary>
        public static string CueAlertText(string cueId)
        {
            switch (cueId)
            {
                case "BaseAttacked": return LocaleAdapter.Get("baseUnderAttack");
                case "HarvesterAttacked": return LocaleAdapter.Get("harvesterUnderAttack");
                case "LowPower": return LocaleAdapter.Get("lowPower");
                default: return null;
            }
        }
    }
}
