namespace QuariRen.UI
{
    /// <summary>
    /// The display languages the HUD can show; they are the shipped locale tables "en" and "ro".
    /// </summary>
    public enum UiLocale
    {
        En,
        Ro
    }
}
