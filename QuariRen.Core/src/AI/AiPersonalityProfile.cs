namespace QuariRen.Core.AI;

/// <summary>
/// Picks an AI personality from a match-derived seed.
/// </summary>
public static class AiPersonalityProfile
{
    /// <summary>
    /// The same seed always gives the same personality; the top two bits of the seed choose one
    /// of the four.
    /// </summary>
    public static AiPersonality FromSeed(int seed) => (AiPersonality)(int)((uint)seed >> 30);
}
