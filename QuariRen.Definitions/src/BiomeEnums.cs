namespace QuariRen.Definitions
{
    /// <summary>
    /// Foliage type of a biome.
    /// </summary>
    public enum BiomeFoliage
    {
        /// <summary>
        /// Pine trees.
        /// </summary>
        Pine,
        /// <summary>
        /// Deciduous trees.
        /// </summary>
        Deciduous,
        /// <summary>
        /// Cacti.
        /// </summary>
        Cactus,
        /// <summary>
        /// Snow-covered pines.
        /// </summary>
        SnowPine,
        /// <summary>
        /// Tiberium trees.
        /// </summary>
        TiberiumTree,
        /// <summary>
        /// No foliage.
        /// </summary>
        None,
    }

    /// <summary>
    /// Ground material of a biome.
    /// </summary>
    public enum BiomeMaterial
    {
        /// <summary>
        /// Grass.
        /// </summary>
        Grass,
        /// <summary>
        /// Bare ground.
        /// </summary>
        Ground,
        /// <summary>
        /// Rock.
        /// </summary>
        Rock,
        /// <summary>
        /// Sand.
        /// </summary>
        Sand,
        /// <summary>
        /// Sandstone.
        /// </summary>
        Sandstone,
        /// <summary>
        /// Snow.
        /// </summary>
        Snow,
        /// <summary>
        /// Ice.
        /// </summary>
        Ice,
        /// <summary>
        /// Basalt.
        /// </summary>
        Basalt,
        /// <summary>
        /// Cracked lava.
        /// </summary>
        CrackedLava,
    }
}
