/*
 * Enumerates the states of a party lobby and the error codes it can report. The default values are
 * SignedOut and None.
 */
namespace QuariRen.Networking
{
    using QuariRen.Core;

    public enum PartyState
    {
        SignedOut,
        Idle,
        Working,
        InRoom,
        Launched,
        Canceled,
        Error,
        Disposed
    }

    public enum PartyError
    {
        None,
        SignInRequired,
        Busy,
        InvalidInput,
        Unavailable,
        RoomUnavailable,
        NotHost,
        NotReady,
        ProtocolRejected,
        Canceled
    }
}
