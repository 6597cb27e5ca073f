/*
 * Seven named states for online play, from Idle through Closed.
 */
namespace QuariRen.Bootstrap
{
    public enum OnlinePlayStatus
    {
        Idle,
        Connecting,
        Recovering,
        Playing,
        Ended,
        Failed,
        Closed
    }
}
