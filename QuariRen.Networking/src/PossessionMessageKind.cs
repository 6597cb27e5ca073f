namespace QuariRen.Networking
{
    /// <summary>
    /// Possession intent channel kind.
    /// </summary>
    public enum PossessionMessageKind : byte
    {
        /// <summary>
        /// Values start at 1, so a zero byte matches no kind.
        /// </summary>
        Enter = 1,

        Exit = 2,

        Input = 3
    }
}
