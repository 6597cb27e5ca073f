/*
 * Enumerates online profile loading states and errors, match progress outcomes and game state
 * errors. Each enum's first member is its zero default.
 */
namespace QuariRen.Networking
{
    public enum OnlineProfileState
    {
        SignedOut,
        Idle,
        Loading,
        Ready,
        Canceled,
        Failed,
        Disposed
    }

    public enum OnlineProfileError
    {
        None,
        SignInRequired,
        Busy,
        InvalidPage,
        Canceled,
        Unavailable,
        ProtocolRejected
    }

    /// <summary>
    /// Waiting is distinct from None, so "not yet known" can be told apart from "never tracked".
    /// </summary>
    public enum OnlineMatchProgressStatus
    {
        None,
        Waiting,
        Saved,
        Ineligible,
        Unavailable
    }

    public enum OnlineGameStateError
    {
        None,
        Uncommitted,
        InvalidState
    }
}
