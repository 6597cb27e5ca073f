namespace QuariRen.UI
{
    /// <summary>A match result as the HUD and lobby show it; None while no result exists.</summary>
    public enum MatchOutcome
    {
        None,
        Victory,
        Defeat,
        Draw
    }
}
