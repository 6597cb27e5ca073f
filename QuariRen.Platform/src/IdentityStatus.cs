namespace QuariRen.Platform
{
    /// <summary>
    /// Where the identity session stands; Working while a request runs.
    /// </summary>
    public enum IdentityStatus
    {
        Guest,
        Working,
        Authenticated,
        SignedOut,
        Canceled,
        Deleted,
        Recovered,
        Expired,
        Error,
        Disposed
    }
}
