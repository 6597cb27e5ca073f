/*
 * Runs one authenticated WebSocket session at a time against a play service, pumping incoming text
 * and binary messages into a RecoveryChannel and sending commands, possession frames,
 * acknowledgements and polls back out. ConnectAsync validates a one-use ticket, opens the socket,
 * sends the ticket, accepts a bootstrap message and then starts Pump, which loops until the
 * connection stops being current. All mutable state is guarded by one lock object, and a
 * generation counter plus the current reference let stale continuations tell they have been
 * superseded. Each Connection counts its active operations, and its socket, token source and
 * semaphore are disposed only when that count reaches zero and it is no longer current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using QuariRen.Core;

namespace QuariRen.Networking;

public sealed class SnapshotChannel : IAsyncDisposable
{
    public const int MaxPendingSends = 4;
    public const int MaxPendingSendBytes = 32768;
    public const int MaxInflightCommands = 32;
    private const int SendSeconds = 5;
    private const int HandshakeSeconds = 10;
    private const int IdleSeconds = 45;
    /// <summary>
    /// Every await uses ConfigureAwait with this value, so continuations do not resume on a
    /// captured synchronization context.
    /// </summary>
    private const bool CaptureContext = false;
    /// <summary>
    /// Monotonic time source in seconds for token refill, idle timeouts and the RecoveryChannel
    /// timestamps.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly object gate = new();
    /// <summary>
    /// Receipts moved out of the current connection's RecoveryChannel, held until the caller takes
    /// them, capped at 1024 by DrainReceipts.
    /// </summary>
    private readonly Queue<SnapshotCommandReceipt> receipts = new();
    /// <summary>
    /// Holds the current connection plus any superseded ones still finishing operations; at most
    /// two are tracked.
    /// </summary>
    private readonly List<Connection> connections = new(2);
    private readonly Uri endpoint;
    private readonly MatchStamp stamp;
    private readonly string process, hash, content, rules;
    private readonly int team;
    private readonly long owner;
    private Connection? current;
    /// <summary>
    /// Incremented on every connect and disconnect so a Connection created under an older value is
    /// no longer treated as current.
    /// </summary>
    private long generation;
    private bool disposed;
    private Task? disposal;
    private SnapshotChannelStatus status;
    private SnapshotChannelError error;

    public static bool NativeSupported => true;

    public SnapshotChannel(Uri origin, MatchStamp expectedStamp, string expectedProcessId, string expectedBlueprintHash,
        string contentIdentity, string rulesVersion, int viewerTeam, long ownOwner, bool allowDevelopmentLoopback = false)
    {
        endpoint = CreateEndpoint(origin, allowDevelopmentLoopback);
        // The throwaway instance runs the RecoveryChannel constructor on these arguments at
        // construction time; only the arguments are kept, and each connection gets a fresh
        // RecoveryChannel.
        _ = new RecoveryChannel(expectedStamp, expectedProcessId, expectedBlueprintHash, contentIdentity, rulesVersion, viewerTeam, ownOwner);
        stamp = expectedStamp; process = expectedProcessId; hash = expectedBlueprintHash; content = contentIdentity; rules = rulesVersion;
        team = viewerTeam; owner = ownOwner;
    }

    /// <summary>
    /// The origin must be a bare scheme, host and optional port with path "/"; https maps to wss
    /// and http to ws, and the path always becomes /v1/play. For example, an https origin on its
    /// default port yields a wss URI with no explicit port.
    /// </summary>
    public static Uri CreateEndpoint(Uri origin, bool allowDevelopmentLoopback = false)
    {
        if (origin is null || !origin.IsAbsoluteUri || origin.UserInfo.Length != 0 || origin.Query.Length != 0 ||
            origin.Fragment.Length != 0 || origin.AbsolutePath != "/" || origin.Host.Length == 0 || origin.Port == 0)
        { throw new ArgumentException("A secure service origin is required."); }
        // Loopback means the name localhost or a literal loopback IP; brackets are trimmed so IPv6
        // literals parse.
        var secure = origin.Scheme == "https"; var loopback = origin.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            (IPAddress.TryParse(origin.DnsSafeHost.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address));
        // Plain http is accepted only when the development flag is set and the host is loopback;
        // every other non-https scheme throws.
        if (!secure && !(allowDevelopmentLoopback && loopback && origin.Scheme == "http")) { throw new ArgumentException("A secure service origin is required."); }
        return new UriBuilder(origin) { Scheme = secure ? "wss" : "ws", Port = origin.IsDefaultPort ? -1 : origin.Port, Path = "/v1/play" }.Uri;
    }

    /// <summary>
    /// Returns once the bootstrap is accepted and the pump is started, or once the attempt has
    /// failed; failures are reported through status and error rather than thrown, except for use
    /// after disposal.
    /// </summary>
    public async Task ConnectAsync(string oneUseTicket, CancellationToken cancellationToken)
    {
        Connection connection;
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(SnapshotChannel));
            // Refuses a third live connection without throwing; status becomes Failed only if
            // nothing is currently connected.
            if (connections.Count >= 2) { error = SnapshotChannelError.ConnectionFailed; if (current is null) status = SnapshotChannelStatus.Failed; return; }
            // Tears down any existing session first and bumps the generation, so the old
            // connection's pending work sees itself as stale.
            StopCurrent(); receipts.Clear(); ++generation; error = SnapshotChannelError.None;
            if (!NativeSupported) { status = SnapshotChannelStatus.Unsupported; error = SnapshotChannelError.UnsupportedPlatform; return; }
            // A malformed ticket is rejected before any socket is created.
            if (!ValidTicket(oneUseTicket)) { status = SnapshotChannelStatus.Failed; error = SnapshotChannelError.ProtocolRejected; return; }
            connection = new Connection {
                Socket = new ClientWebSocket(),
                Cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken),
                Generation = generation,
                Recovery = new RecoveryChannel(stamp, process, hash, content, rules, team, owner),
                LastRefill = Now };
            // Keep-alive pings every 15 seconds; cookies and proxy are disabled on the socket.
            connection.Socket.Options.KeepAliveInterval = System.TimeSpan.FromSeconds(15); connection.Socket.Options.Cookies = null; connection.Socket.Options.Proxy = null;
            // The new connection starts with ActiveOperations at 1, standing for this ConnectAsync
            // call until its finally releases it.
            connections.Add(connection); current = connection; status = SnapshotChannelStatus.Connecting;
        }
        // ValidTicket allows only letters, digits, '-' and '_', so inserting the ticket into the
        // JSON string needs no escaping.
        var ticketBytes = System.Text.Encoding.UTF8.GetBytes("{\"ticket\":\"" + oneUseTicket + "\"}");
        oneUseTicket = null!;
        try {
            // The handshake gets its own 10-second limit layered on the connection's token.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Cancellation.Token)) { timeout.CancelAfter(System.TimeSpan.FromSeconds(HandshakeSeconds)); await connection.Socket.ConnectAsync(endpoint, timeout.Token).ConfigureAwait(CaptureContext); }
            if (!IsCurrent(connection)) return;
            // The ticket message is the first thing sent after the handshake.
            if (await Send(connection, ticketBytes, WebSocketMessageType.Text, connection.Cancellation.Token).ConfigureAwait(CaptureContext) != SendOutcome.Sent) { Fail(connection, SnapshotChannelError.SendFailed); return; }
            Array.Clear(ticketBytes, 0, ticketBytes.Length); Message message;
            // The server's bootstrap reply must also arrive within the handshake limit.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Cancellation.Token)) { timeout.CancelAfter(System.TimeSpan.FromSeconds(HandshakeSeconds)); message = await Receive(connection, timeout.Token).ConfigureAwait(CaptureContext); }
            // Only a text bootstrap accepted by the RecoveryChannel advances status to
            // AwaitingSnapshot.
            lock (gate) { if (!Current(connection)) return; if (message.Type != WebSocketMessageType.Text || !connection.Recovery.AcceptBootstrap(message.Bytes)) { FailLocked(connection, SnapshotChannelError.ProtocolRejected); return; } status = SnapshotChannelStatus.AwaitingSnapshot; }
            // The pump holds its own active-operation count, released in its finally, and is not
            // awaited here.
            lock (gate) { if (!Current(connection)) return; ++connection.ActiveOperations; connection.Pump = Pump(connection); return; }
        }
        catch (OperationCanceledException) { Fail(connection, connection.Cancellation.IsCancellationRequested ? SnapshotChannelError.Canceled : SnapshotChannelError.Timeout); }
        catch (Exception exception) when (exception is WebSocketException or ArgumentException or InvalidOperationException or ObjectDisposedException) { Fail(connection, SnapshotChannelError.ConnectionFailed); }
        finally { Array.Clear(ticketBytes, 0, ticketBytes.Length); Release(connection); }
    }

    /// <summary>
    /// Returns true only if the command was written to the socket and the connection is still
    /// current afterwards; a Busy refusal returns false without failing the connection.
    /// </summary>
    public async Task<bool> SubmitAsync(CommandRequest request, CancellationToken cancellationToken)
    {
        byte[] bytes;
        Connection? connection;
        lock (gate)
        {
            connection = current;
            // At most 32 command sequences may be awaiting receipts on one connection.
            if (connection is null || !Current(connection) || !connection.Recovery.CanSubmit(request) || connection.Inflight.Count >= MaxInflightCommands) return false;
            // The sequence is recorded as inflight and is removed when a matching receipt is
            // drained in DrainReceipts.
            bytes = TransportEnvelope.EncodeCommand(request); var encoded = connection.Recovery.RecordSubmitted(request); if (encoded == null) return false; connection.Inflight.Add(request.Sequence);
        }
        var r = await Send(connection, bytes, WebSocketMessageType.Text, cancellationToken, command: true).ConfigureAwait(CaptureContext);
        if (r == SendOutcome.Failed) Fail(connection, SnapshotChannelError.SendFailed);
        return r == SendOutcome.Sent && IsCurrent(connection);
    }

    /// <summary>
    /// Possession frames are limited to 71 bytes and are sent only once the RecoveryChannel reports
    /// input ready.
    /// </summary>
    public async Task<bool> SendPossessionAsync(byte[] frame, CancellationToken cancellationToken)
    {
        if (!PossessionIngress.IsFrame(frame) || frame.Length > 71) return false;
        Connection? connection; lock (gate) { connection = current; if (connection is null || !Current(connection) || !connection.Recovery.InputReady) return false; }
        var r = await Send(connection, frame, WebSocketMessageType.Binary, cancellationToken).ConfigureAwait(CaptureContext);
        if (r == SendOutcome.Failed) Fail(connection, SnapshotChannelError.SendFailed);
        return r == SendOutcome.Sent && IsCurrent(connection);
    }

    /// <summary>
    /// Builds a snapshot of status and the RecoveryChannel view under the lock; while connecting,
    /// the channel's Connecting status overrides the inner status.
    /// </summary>
    public SnapshotChannelReadout ReadLatest()
    {
        lock (gate)
        {
            if (disposed) return new(SnapshotChannelStatus.Disposed, SnapshotChannelError.None, null, null, null, null, false, 0, false);
            // FailLocked still acts on a canceled current connection, so an externally canceled
            // token surfaces here as Canceled.
            if (current?.Cancellation.IsCancellationRequested == true) FailLocked(current, SnapshotChannelError.Canceled);
            if (current is null) return new(status, error, null, null, null, null, false, 0, false);
            var inner = current.Recovery.ReadLatest();
            return new(status == SnapshotChannelStatus.Connecting ? status : inner.Status, error, inner.Binding, inner.View, inner.BootstrapJson, inner.MatchedPrivateJson, inner.InputReady, inner.DeliveryId, inner.PrivateEventsFresh);
        }
    }

    public bool TryTakeReceipt(out SnapshotCommandReceipt? receipt)
    {
        lock (gate) { receipt = receipts.Count == 0 ? null : receipts.Dequeue(); return receipt is not null; }
    }

    /// <summary>
    /// Invalidates every connection and waits until each tracked one has released its resources and
    /// completed its Closed task.
    /// </summary>
    public async Task DisconnectAsync()
    {
        Task[] tasks;
        lock (gate)
        {
            tasks = new Task[connections.Count]; for (var index = 0; index < connections.Count; ++index) tasks[index] = connections[index].Closed.Task;
            // When called from DisposeAsync, the Disposed status set there is kept.
            ++generation; StopCurrent(); receipts.Clear(); if (!disposed) { status = SnapshotChannelStatus.Disconnected; error = SnapshotChannelError.None; }
        }
        await Task.WhenAll(tasks).ConfigureAwait(CaptureContext);
    }

    public ValueTask DisposeAsync()
    {
        // Repeated calls return the same disposal task; disposed is set before disconnecting, so
        // no new connect can start.
        lock (gate) { if (disposal is null) { disposed = true; status = SnapshotChannelStatus.Disposed; disposal = DisconnectAsync(); } return new ValueTask(disposal); }
    }

    /// <summary>
    /// Loops in ticks of at most 50 ms: handles any finished receive, then checks the 45-second
    /// idle limit and sends whatever poll the RecoveryChannel asks for.
    /// </summary>
    private async Task Pump(Connection connection)
    {
        Task<Message>? receive = null;
        var openedAt = Now;
        try {
            receive = Receive(connection, connection.Cancellation.Token);
            while (IsCurrent(connection))
            {
                // The delay keeps idle checks and polls running while no message arrives; the same
                // receive task carries over across ticks.
                var wait = Task.WhenAny(receive, Task.Delay(50, connection.Cancellation.Token));
                var finished = await wait.ConfigureAwait(CaptureContext);
                connection.Cancellation.Token.ThrowIfCancellationRequested();
                if (!IsCurrent(connection)) break;
                if (ReferenceEquals(finished, receive))
                {
                    // Any received message resets the idle timer.
                    var message = await receive.ConfigureAwait(CaptureContext); receive = null; openedAt = Now;
                    // A close carrying the description "delivery_overflow" is reported as
                    // DeliveryOverflow; any other close is ConnectionClosed.
                    if (message.Type == WebSocketMessageType.Close) { Fail(connection, connection.Socket.CloseStatusDescription == "delivery_overflow" ? SnapshotChannelError.DeliveryOverflow : SnapshotChannelError.ConnectionClosed); break; }
                    byte[]? ack = null; long ackedRevision = 0;
                    lock (gate)
                    {
                        if (!Current(connection)) break;
                        if (message.Type == WebSocketMessageType.Text)
                        {
                            if (!connection.Recovery.ReceiveText(message.Bytes)) { FailLocked(connection, connection.Recovery.DeliveryOverflow ? SnapshotChannelError.DeliveryOverflow : SnapshotChannelError.ProtocolRejected); break; }
                        }
                        else
                        {
                            var result = connection.Recovery.ReceiveSnapshot(message.Bytes, Now);
                            // Only a committed snapshot produces an acknowledgement frame, which
                            // is sent outside the lock.
                            if (result.Status == TransportFrameResult.ResultStatus.SnapshotCommitted) { ack = result.AckFrame; ackedRevision = result.Revision; }
                            if (connection.Recovery.DeliveryOverflow) { FailLocked(connection, SnapshotChannelError.DeliveryOverflow); break; }
                        }
                        if (!DrainReceipts(connection)) break;
                    }
                    if (ack != null)
                    {
                        var outcome = await Send(connection, ack, WebSocketMessageType.Binary, connection.Cancellation.Token).ConfigureAwait(CaptureContext);
                        if (outcome != SendOutcome.Sent) { Fail(connection, SnapshotChannelError.SendFailed); break; }
                        // The acknowledgement is confirmed to the RecoveryChannel only after it
                        // was actually sent, and receipts are drained again since confirmation may
                        // release more.
                        lock (gate) { if (!Current(connection)) break; if (!connection.Recovery.ConfirmAcknowledgement(ackedRevision)) { FailLocked(connection, SnapshotChannelError.ProtocolRejected); break; } if (!DrainReceipts(connection)) break; }
                    }
                    receive = Receive(connection, connection.Cancellation.Token);
                }
                // Idle time is measured from the last received message, not from the last send.
                if (Now - openedAt >= IdleSeconds) { Fail(connection, SnapshotChannelError.Timeout); break; }
                byte[]? poll; lock (gate) { if (!Current(connection)) break; poll = connection.Recovery.Poll(Now); }
                if (poll != null && await Send(connection, poll, WebSocketMessageType.Binary, connection.Cancellation.Token).ConfigureAwait(CaptureContext) != SendOutcome.Sent) { Fail(connection, SnapshotChannelError.SendFailed); break; }
            }
        }
        catch (OperationCanceledException) { Fail(connection, SnapshotChannelError.Canceled); }
        catch (Exception exception) when (exception is WebSocketException or ArgumentException or InvalidOperationException or ObjectDisposedException or FormatException) { Fail(connection, SnapshotChannelError.ProtocolRejected); }
        finally
        {
            // Aborting the socket ends any outstanding receive, which is then awaited with its
            // exception ignored so the buffer is no longer in use.
            connection.Socket.Abort();
            if (receive != null) { try { await receive.ConfigureAwait(CaptureContext); } catch { } }
            // Fail is a no-op if another connection has already become current; Release balances
            // the increment made before the pump started.
            Fail(connection, SnapshotChannelError.ConnectionClosed); Release(connection);
        }
    }

    /// <summary>
    /// Busy means refused locally before touching the socket and leaves the connection alone;
    /// Failed means the send or connection broke.
    /// </summary>
    private async Task<SendOutcome> Send(Connection connection, byte[] bytes, WebSocketMessageType type, CancellationToken callerToken, bool command = false)
    {
        lock (gate)
        {
            // Commands may use only three of the four pending slots, keeping one free for
            // acknowledgements, polls and possession frames.
            if (!Current(connection) || bytes == null || bytes.Length > MaxPendingSendBytes ||
                connection.PendingSends >= (command ? MaxPendingSends - 1 : MaxPendingSends) || connection.PendingBytes + bytes.Length > MaxPendingSendBytes)
            { return SendOutcome.Busy; }
            var now = Now; var elapsed = now - connection.LastRefill;
            // Byte tokens refill at 16384 per second up to 32768 and command tokens at 16 per
            // second up to 16. For example, 10000 tokens after 0.5 s become 18192.
            connection.Tokens = System.Math.Min(MaxPendingSendBytes, connection.Tokens + elapsed * 16384); connection.CommandTokens = System.Math.Min(16, connection.CommandTokens + elapsed * 16); connection.LastRefill = now;
            if (connection.Tokens < bytes.Length || (command && connection.CommandTokens < 1)) return SendOutcome.Busy;
            // Counters are raised here and lowered in the finally below; the early Busy returns
            // above happen before any increment.
            if (command) --connection.CommandTokens; connection.Tokens -= bytes.Length; ++connection.PendingSends; connection.PendingBytes += bytes.Length; ++connection.ActiveOperations;
        }
        var held = false;
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Cancellation.Token, callerToken))
            {
                timeout.CancelAfter(System.TimeSpan.FromSeconds(SendSeconds));
                // The semaphore lets only one SendAsync run per socket, as ClientWebSocket permits
                // a single outstanding send.
                await connection.Sending.WaitAsync(timeout.Token).ConfigureAwait(CaptureContext); held = true;
                // State is rechecked after waiting, because the connection or input readiness may
                // have changed while queued.
                lock (gate) { if (!Current(connection)) return SendOutcome.Failed; if (command && !connection.Recovery.InputReady) return SendOutcome.Busy; }
                await connection.Socket.SendAsync(new ArraySegment<byte>(bytes), type, true, timeout.Token).ConfigureAwait(CaptureContext);
                return IsCurrent(connection) ? SendOutcome.Sent : SendOutcome.Failed;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException or ObjectDisposedException or InvalidOperationException) { return SendOutcome.Failed; }
        finally { if (held) connection.Sending.Release(); lock (gate) { --connection.PendingSends; connection.PendingBytes -= bytes.Length; } Release(connection); }
    }

    /// <summary>
    /// Reassembles fragments into the connection's reusable buffer and returns a copy; a close
    /// frame returns an empty Close message.
    /// </summary>
    private async Task<Message> Receive(Connection connection, CancellationToken token)
    {
        var buffer = connection.ReceiveBuffer; var completedMessage = false;
        int total = 0, reads = 0; WebSocketMessageType? type = null;
        try {
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            while (true)
            {
                var result = await connection.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, total, buffer.Length - total), deadline.Token).ConfigureAwait(CaptureContext);
                if (result.MessageType == WebSocketMessageType.Close) return new Message { Type = WebSocketMessageType.Close, Bytes = Array.Empty<byte>() };
                // Fragments of one message must keep the same type.
                if (type.HasValue && type.Value != result.MessageType) throw new FormatException();
                // Text messages may reach 1,048,576 bytes and binary ones 65,536; buffers are one
                // byte larger so an oversize message pushes total past the limit and is rejected.
                type = result.MessageType; total += result.Count; var max = type == WebSocketMessageType.Text ? 1_048_576 : 65_536;
                // More than 128 fragments is also rejected as malformed.
                if (++reads > 128 || total > max || type != WebSocketMessageType.Text && type != WebSocketMessageType.Binary) throw new FormatException();
                if (result.EndOfMessage)
                { var bytes = new byte[total]; Buffer.BlockCopy(buffer, 0, bytes, 0, total); completedMessage = true; return new Message { Type = type!.Value, Bytes = bytes }; }
                // Once a message spans fragments, the remainder must arrive within 5 seconds.
                if (reads == 1) deadline.CancelAfter(System.TimeSpan.FromSeconds(SendSeconds));
                // A fragmented text message switches to a 1,048,577-byte buffer, which then stays
                // on the connection for later receives.
                if (type == WebSocketMessageType.Text && buffer.Length < 1_048_577) { var wider = new byte[1_048_577]; Buffer.BlockCopy(buffer, 0, wider, 0, total); Array.Clear(buffer, 0, buffer.Length); buffer = wider; connection.ReceiveBuffer = wider; }
            }
        } } finally { Array.Clear(buffer, 0, completedMessage ? total : buffer.Length); }
    }

    /// <summary>
    /// Must be called under the lock; returns false after failing the connection when the shared
    /// receipt queue already holds 1024 entries.
    /// </summary>
    private bool DrainReceipts(Connection connection)
    {
        while (connection.Recovery.TryTakeReceipt(out var receipt)) { connection.Inflight.Remove(receipt.Sequence); if (receipts.Count >= 1024) { FailLocked(connection, SnapshotChannelError.DeliveryOverflow); return false; } receipts.Enqueue(receipt); }
        return true;
    }

    /// <summary>
    /// Caps the time left at SendSeconds; with deadline 12, now 10 gives 2, and now 3 gives 5.
    /// </summary>
    private static double RemainingSendSeconds(double deadline, double now) => System.Math.Min(SendSeconds, deadline - now);
    private double Now => clock.Elapsed.TotalSeconds;
    private bool IsCurrent(Connection connection) { lock (gate) return Current(connection); }
    /// <summary>
    /// Current requires matching reference and generation, not disposed and not canceled;
    /// FailLocked checks only the first two.
    /// </summary>
    private bool Current(Connection connection) => !disposed && ReferenceEquals(current, connection) && connection.Generation == generation && !connection.Cancellation.IsCancellationRequested;
    private void Fail(Connection connection, SnapshotChannelError code) { lock (gate) FailLocked(connection, code); }
    private void FailLocked(Connection connection, SnapshotChannelError code)
    {
        if (!ReferenceEquals(current, connection) || connection.Generation != generation) return;
        // Failing clears pending receipts, so receipts from a dead session are never handed out.
        status = SnapshotChannelStatus.Failed; error = code; StopCurrent(); receipts.Clear();
    }
    private void StopCurrent()
    {
        var old = current; current = null;
        if (old is null) return;
        // Cancellation and abort wake every pending operation on the old connection; its resources
        // are freed once the last of them releases.
        old.Recovery.Clear(); old.Inflight.Clear(); old.Cancellation.Cancel(); old.Socket.Abort();
        DisposeIfUnused(old);
    }
    private void Release(Connection connection)
    {
        lock (gate) { --connection.ActiveOperations; DisposeIfUnused(connection); }
    }
    private void DisposeIfUnused(Connection connection)
    {
        // Resources are freed only once: no operation remains, it is not current, and it was not
        // already released.
        if (connection.ActiveOperations != 0 || connection.ResourcesReleased || ReferenceEquals(current, connection)) return;
        connection.ResourcesReleased = true;
        connections.Remove(connection); connection.Socket.Dispose(); connection.Cancellation.Dispose(); connection.Sending.Dispose();
        // Completing Closed is what DisconnectAsync waits on.
        System.Array.Clear(connection.ReceiveBuffer, 0, connection.ReceiveBuffer.Length); connection.Closed.TrySetResult(true);
    }
    private static bool ValidTicket(string? ticket)
    {
        // Exactly 43 unpadded base64url characters, the length that encodes 32 bytes.
        if (ticket is not { Length: 43 }) return false;
        foreach (var character in ticket) { if (character is not (>='A' and <='Z' or >='a' and <='z' or >='0' and <='9' or '-' or '_')) return false; }
        return true;
    }

    private enum SendOutcome { Sent, Busy, Failed }
    /// <summary>
    /// A fully received message with its type and a private copy of its bytes.
    /// </summary>
    private sealed class Message { internal WebSocketMessageType Type; internal byte[] Bytes = System.Array.Empty<byte>(); }
    private sealed class Connection
    {
        internal readonly SemaphoreSlim Sending = new(1, 1);
        internal ClientWebSocket Socket = null!;
        internal CancellationTokenSource Cancellation = null!;
        internal RecoveryChannel Recovery = null!;
        internal long Generation; internal int PendingSends, PendingBytes;
        /// <summary>
        /// Starts at 1 for the ConnectAsync call that created the connection.
        /// </summary>
        internal int ActiveOperations = 1;
        internal bool ResourcesReleased;
        internal double LastRefill;
        internal Task? Pump;
        internal readonly TaskCompletionSource<bool> Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly HashSet<long> Inflight = new();
        /// <summary>
        /// Sized one byte past the binary limit; replaced by a larger buffer for fragmented text.
        /// </summary>
        internal byte[] ReceiveBuffer = new byte[65_537];
        /// <summary>
        /// Both token buckets start full.
        /// </summary>
        internal double Tokens = 32_768, CommandTokens = 16;
    }
}
