/*
 * Enumerates snapshot channel connection states and error codes, plus a byte-sized transport frame
 * kind.
 */
namespace QuariRen.Networking
{
    using System.Net.WebSockets;
    using System.Threading;
    using QuariRen.Core;

    public enum SnapshotChannelStatus
    {
        Disconnected,
        Connecting,
        AwaitingSnapshot,
        Recovering,
        Ready,
        Ended,
        Failed,
        Unsupported,
        Disposed
    }

    public enum SnapshotChannelError
    {
        None,
        UnsupportedPlatform,
        Canceled,
        ConnectionFailed,
        Timeout,
        ProtocolRejected,
        ConnectionClosed,
        SendFailed,
        DeliveryOverflow
    }

    /// <summary>
    /// The values are set explicitly starting at 1, so a zero byte maps to no named frame kind and
    /// can be treated as invalid.
    /// </summary>
    public enum TransportFrameKind : byte
    {
        SnapshotChunk = 1,
        Ack = 2,
        RecoveryRequest = 3
    }
}
