/*
 * Reassembles chunked binary snapshot frames for one recipient binding, verifies them and commits
 * each one as a view projection. Full snapshots replace the entity set, and deltas apply on top of
 * the last committed revision. ReceiveFrame parses and bounds-checks each frame and buffers chunks
 * of one revision at a time. Once every chunk is present, it rebuilds the payload, checks its
 * SHA-256 digest and hands it to TryDecodeAndCommit. Poll drives the timeouts and refills a token
 * bucket that limits TryCreateRecoveryRequest, which asks the sender for a full snapshot while
 * NeedsFull is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QuariRen.Core;

namespace QuariRen.Networking
{
    public sealed class TransportReceiver
    {
        private const uint FrameMagic = 1128485968u;
        private const uint SnapshotMagic = 1397637456u;
        private const byte ProtocolVersion = 1;
        private const byte SnapshotFormat = 1;

        private const byte FrameKindSnapshotChunk = 1;
        private const byte FrameKindAck = 2;
        private const byte FrameKindRecovery = 3;

        /// <summary>
        /// Hard caps checked while parsing. MaxSafeInteger is 2^53 − 1, the largest integer a
        /// double holds exactly, and it bounds revisions and sequences.
        /// </summary>
        private const int MaxFrameBytes = 65536;
        private const long MaxSafeInteger = 9007199254740991L;
        private const int MaxChunks = 64;
        private const int MaxChunkEntities = 256;
        private const int MaxSnapshotBytes = 1048576;
        private const long MaxChunkPayloadBytes = 60000L;
        private const int MaxEntities = 4096;
        private const int MaxEntityRevision = 64;
        private const long MaxFogCells = 1048576L;

        private const byte MinEntityKind = 1;
        private const byte MaxEntityKind = 3;

        private const int FlagTargetKey = 1;
        private const int FlagTargetPosition = 2;
        private const int FlagFacing = 4;
        /// <summary>
        /// Any flag bit outside these three makes an entity record invalid.
        /// </summary>
        private const int OptionalFieldMask = FlagTargetKey | FlagTargetPosition | FlagFacing;

        /// <summary>
        /// Fog cells are 2-bit states: 1 is explored, 2 is visible, 0 is neither, and 3 is
        /// rejected.
        /// </summary>
        private const int FogExplored = 1;
        private const int FogVisible = 2;

        /// <summary>
        /// Recovery requests use a token bucket that holds at most two tokens and refills at 0.2
        /// per second, so after both are spent a new one is available 5 s later.
        /// </summary>
        private const double AssemblyTimeoutSeconds = 10d;
        private const double RecoveryTimeoutSeconds = 10d;
        private const double MaxRecoveryTokens = 2d;
        private const double RecoveryTokensPerSecond = 0.2;

        /// <summary>
        /// Chunks of the snapshot being assembled, keyed by chunk index; only one revision is
        /// assembled at a time.
        /// </summary>
        private readonly Dictionary<int, ReceivedChunk> receivedChunks = new Dictionary<int, ReceivedChunk>();

        /// <summary>
        /// Entity set of the last commit, keyed for delta merging; it stays null until the first
        /// snapshot commits.
        /// </summary>
        private Dictionary<EntityKey, ViewEntityDto> committedEntities;
        /// <summary>
        /// Zero means no assembly is in progress. Wire revisions are at least 1, so zero never
        /// collides with a real one.
        /// </summary>
        private long assemblingRevision;
        private long assemblingBaseRevision;
        private int assemblingTotalChunks;
        private int assemblingTotalSize;
        private byte[] assemblingSha256;
        private double assemblingStartTime;
        /// <summary>
        /// Sum of the payload lengths held in receivedChunks, never allowed above the declared
        /// total size.
        /// </summary>
        private long cumulativeRetainedBytes;
        private bool outstandingRecovery;
        private double recoveryRequestTime;
        private double recoveryTokens = MaxRecoveryTokens;
        /// <summary>
        /// Negative values mean not yet set; the first Poll initialises them, since accepted times
        /// are never negative.
        /// </summary>
        private double lastRecoveryRefillTime = -1d;
        private double lastNow = -1d;

        public TransportReceiver(RecipientBinding binding)
        {
            // The binding is required: it supplies the identity every incoming frame must match
            // and the fields written into outgoing headers.
            Binding = binding ?? throw new ArgumentNullException(nameof(binding));
        }

        public RecipientBinding Binding { get; }

        public long CommittedRevision { get; private set; }

        public ViewProjection CommittedProjection { get; private set; }

        /// <summary>
        /// Starts true, so the first accepted snapshot must be full. It is set again when a delta
        /// cannot be applied or an assembly times out, and cleared on commit.
        /// </summary>
        public bool NeedsFull { get; private set; } = true;

        /// <summary>
        /// Advances receiver time. A bad timestamp is ignored silently; otherwise recovery tokens
        /// refill in proportion to elapsed time, an assembly older than 10 s is dropped (forcing a
        /// full snapshot), and a recovery request unanswered for 10 s may be retried.
        /// </summary>
        public void Poll(double now)
        {
            if (!IsAcceptableNow(now))
            {
                return;
            }

            lastNow = now;

            if (lastRecoveryRefillTime < 0d)
            {
                lastRecoveryRefillTime = now;
            }
            else
            {
                // Example: 2.5 s after the last refill with 0.5 tokens, the bucket grows to 0.5 +
                // 2.5 × 0.2 = 1.0.
                double elapsed = now - lastRecoveryRefillTime;
                if (elapsed > 0d)
                {
                    recoveryTokens = Math.Min(MaxRecoveryTokens, recoveryTokens + elapsed * RecoveryTokensPerSecond);
                    lastRecoveryRefillTime = now;
                }
            }

            // An assembly started at t=3 is dropped by any Poll at t≥13.
            if (assemblingRevision != 0L && now - assemblingStartTime >= AssemblyTimeoutSeconds)
            {
                DropPartialAssembly();
                NeedsFull = true;
            }

            if (outstandingRecovery && now - recoveryRequestTime >= RecoveryTimeoutSeconds)
            {
                outstandingRecovery = false;
            }
        }

        /// <summary>
        /// Processes one wire frame and reports whether it was ignored, rejected, buffered as a
        /// chunk, or completed and committed a snapshot. Every rejection after the timestamp check
        /// goes through Reject, which also discards chunks already buffered for the current
        /// assembly.
        /// </summary>
        public TransportFrameResult ReceiveFrame(byte[] frame, double now)
        {
            if (!IsAcceptableNow(now))
            {
                return TransportFrameResult.Rejected("Non-monotonic or invalid now timestamp.");
            }

            // Poll runs first so that timeouts and token refills reflect this frame's time before
            // the frame touches assembly state.
            Poll(now);

            if (frame == null || frame.Length > MaxFrameBytes)
            {
                return Reject("Frame is null or oversized.");
            }

            try
            {
                using (MemoryStream stream = new MemoryStream(frame, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadUInt32() != FrameMagic)
                    {
                        return Reject("Bad frame magic.");
                    }

                    if (reader.ReadByte() != ProtocolVersion)
                    {
                        return Reject("Unsupported protocol version.");
                    }

                    byte frameKind = reader.ReadByte();
                    if (frameKind != FrameKindSnapshotChunk && frameKind != FrameKindAck && frameKind != FrameKindRecovery)
                    {
                        return Reject("Unknown frame kind.");
                    }

                    // Ack and recovery frames are valid kinds but are not consumed here; unlike
                    // rejections, they leave the current assembly intact.
                    if (frameKind != FrameKindSnapshotChunk)
                    {
                        return TransportFrameResult.Ignored("Non-snapshot chunk received.");
                    }

                    // Header identity fields must match the binding exactly; frames for another
                    // match, session, team, content or rules version are rejected.
                    string matchUid = TransportProbe.ReadCappedUtf8(reader, 32);
                    long epoch = reader.ReadInt64();
                    long generation = reader.ReadInt64();
                    int viewerTeam = reader.ReadInt32();
                    string sessionId = TransportProbe.ReadCappedUtf8(reader, 128);
                    long sessionGeneration = reader.ReadInt64();
                    string contentIdentity = TransportProbe.ReadCappedUtf8(reader, 128);
                    string rulesVersion = TransportProbe.ReadCappedUtf8(reader, 128);

                    if (!Binding.MatchesFrameBinding(matchUid, epoch, generation, contentIdentity, rulesVersion, viewerTeam, sessionId, sessionGeneration))
                    {
                        return Reject("Binding identity mismatch.");
                    }

                    long revision = reader.ReadInt64();
                    long baseRevision = reader.ReadInt64();
                    int chunkIndex = reader.ReadInt32();
                    int totalChunks = reader.ReadInt32();
                    int entityCount = reader.ReadInt32();
                    int totalSize = reader.ReadInt32();
                    // Offset and length are read as Int32 but held as long, so offset + length
                    // below cannot overflow.
                    long offset = reader.ReadInt32();
                    long length = reader.ReadInt32();
                    byte[] digest = reader.ReadBytes(32);

                    if (digest.Length != 32)
                    {
                        return Reject("Malformed chunk SHA.");
                    }

                    if (revision < 1L || revision > MaxSafeInteger || baseRevision < 0L || baseRevision > MaxSafeInteger)
                    {
                        return Reject("Revisions out of bounds.");
                    }

                    if (chunkIndex < 0 || totalChunks <= 0 || totalChunks > MaxChunks || chunkIndex >= totalChunks)
                    {
                        return Reject("Invalid chunk indexing.");
                    }

                    if (entityCount < 0 || entityCount > MaxChunkEntities)
                    {
                        return Reject("Chunk entity count out of bounds.");
                    }

                    if (totalSize <= 0 || totalSize > MaxSnapshotBytes)
                    {
                        return Reject("Snapshot total size out of bounds.");
                    }

                    // Example: totalSize 1000, offset 900 and length 200 fails because 1100 >
                    // 1000.
                    if (length <= 0L || length > MaxChunkPayloadBytes || offset < 0L || offset + length > totalSize)
                    {
                        return Reject("Chunk length or offset out of bounds.");
                    }

                    byte[] payload = reader.ReadBytes((int)length);
                    if (payload.Length != (int)length)
                    {
                        return Reject("Truncated chunk payload.");
                    }

                    // The frame must end exactly after the payload.
                    if (stream.Position != stream.Length)
                    {
                        return Reject("Trailing data in frame.");
                    }

                    // A base of 0 marks a full snapshot, accepted only if it is newer than the
                    // committed revision. Since CommittedRevision starts at 0, any first full
                    // snapshot passes.
                    if (baseRevision == 0L)
                    {
                        if (revision <= CommittedRevision)
                        {
                            return Reject("Stale full snapshot rejected.");
                        }
                    }
                    else
                    {
                        // A delta must extend the committed state by exactly one revision: with
                        // revision 7 committed, only base 7 with revision 8 is accepted. Failure
                        // sets NeedsFull so that TryCreateRecoveryRequest can ask for a full
                        // snapshot.
                        if (NeedsFull || committedEntities == null)
                        {
                            NeedsFull = true;
                            return Reject("Missing baseline for delta snapshot.");
                        }

                        if (baseRevision != CommittedRevision || revision != CommittedRevision + 1L)
                        {
                            NeedsFull = true;
                            return Reject("Delta base revision mismatch.");
                        }
                    }

                    // A valid chunk of a different revision replaces whatever was being assembled.
                    if (assemblingRevision != 0L && assemblingRevision != revision)
                    {
                        DropPartialAssembly();
                    }

                    // The first chunk of a revision fixes the chunk count, total size, base
                    // revision and digest; every later chunk must repeat them exactly.
                    if (assemblingRevision == 0L)
                    {
                        assemblingRevision = revision;
                        assemblingBaseRevision = baseRevision;
                        assemblingTotalChunks = totalChunks;
                        assemblingTotalSize = totalSize;
                        assemblingSha256 = (byte[])digest.Clone();
                        assemblingStartTime = now;
                        receivedChunks.Clear();
                        cumulativeRetainedBytes = 0L;
                    }
                    else if (assemblingTotalChunks != totalChunks
                        || assemblingTotalSize != totalSize
                        || assemblingBaseRevision != baseRevision
                        || !TransportProbe.ByteArraysEqual(assemblingSha256, digest))
                    {
                        return Reject("Inconsistent chunk assembly parameters.");
                    }

                    // A resent chunk identical to the stored one is acknowledged without changing
                    // state. It returns before the completeness check, so it cannot trigger
                    // reassembly.
                    if (receivedChunks.TryGetValue(chunkIndex, out ReceivedChunk existing))
                    {
                        if (existing.Offset != offset
                            || existing.Length != (int)length
                            || existing.EntityCount != entityCount
                            || !TransportProbe.ByteArraysEqual(existing.Payload, payload))
                        {
                            return Reject("Conflicting duplicate chunk payload.");
                        }

                        return TransportFrameResult.ChunkAccepted(revision);
                    }

                    // Bounds the buffered bytes by the declared size, so chunks with overlapping
                    // ranges cannot accumulate beyond totalSize.
                    long retainedAfter = cumulativeRetainedBytes + length;
                    if (retainedAfter > assemblingTotalSize || retainedAfter > MaxSnapshotBytes)
                    {
                        return Reject("Cumulative retained bytes exceed declared limit.");
                    }

                    byte[] retained = new byte[(int)length];
                    Buffer.BlockCopy(payload, 0, retained, 0, (int)length);
                    receivedChunks.Add(chunkIndex, new ReceivedChunk(offset, (int)length, entityCount, retained));
                    cumulativeRetainedBytes = retainedAfter;

                    // Counts distinct indices. Every index is below totalChunks, so reaching the
                    // count means every index is present.
                    if (receivedChunks.Count < assemblingTotalChunks)
                    {
                        return TransportFrameResult.ChunkAccepted(revision);
                    }

                    // Chunks must tile the snapshot in index order. For example, totalSize 100
                    // split as chunk 0 (offset 0, length 60) and chunk 1 (offset 60, length 40)
                    // writes 100 bytes with no gap or overlap.
                    byte[] snapshot = new byte[assemblingTotalSize];
                    long written = 0L;
                    for (int index = 0; index < assemblingTotalChunks; index++)
                    {
                        if (!receivedChunks.TryGetValue(index, out ReceivedChunk chunk))
                        {
                            return Reject("Missing chunk in reassembly.");
                        }

                        if (chunk.Offset != written)
                        {
                            return Reject("Non-contiguous chunk offset.");
                        }

                        Buffer.BlockCopy(chunk.Payload, 0, snapshot, (int)written, chunk.Length);
                        written += chunk.Length;
                    }

                    if (written != assemblingTotalSize)
                    {
                        return Reject("Reassembled size mismatch.");
                    }

                    // The digest covers the reassembled snapshot as a whole, not individual
                    // chunks.
                    if (!TransportProbe.ByteArraysEqual(TransportProbe.ComputeSha256(snapshot), assemblingSha256))
                    {
                        return Reject("Snapshot digest integrity check failed.");
                    }

                    // Decoding must run before DropPartialAssembly, because TryDecodeAndCommit
                    // reads assemblingTotalChunks and the chunk map to check where records fall.
                    if (!TryDecodeAndCommit(snapshot, revision, baseRevision, receivedChunks, out ViewProjection projection))
                    {
                        return Reject("Payload decode or validation failed.");
                    }

                    // The ack echoes the committed revision and the snapshot digest. The assembly
                    // is then cleared, and any pending recovery request counts as answered.
                    byte[] ack = CreateAckFrame(Binding, revision, assemblingSha256);
                    DropPartialAssembly();
                    NeedsFull = false;
                    outstandingRecovery = false;
                    return TransportFrameResult.Committed(revision, ack, projection);
                }
            }
            catch
            {
                // A read past the end of the frame, or any other exception, rejects the frame and
                // drops the assembly.
                return Reject("Decoder exception.");
            }
        }

        /// <summary>
        /// Builds a recovery frame only while a full snapshot is needed, no request is outstanding
        /// and a token is available; otherwise it returns false with a null frame. Each success
        /// spends one token and marks a request outstanding until a commit or the 10 s timeout in
        /// Poll.
        /// </summary>
        public bool TryCreateRecoveryRequest(double now, out byte[] recoveryFrame)
        {
            recoveryFrame = null;

            if (!IsAcceptableNow(now))
            {
                return false;
            }

            Poll(now);

            if (!NeedsFull || outstandingRecovery)
            {
                return false;
            }

            if (recoveryTokens < 1d)
            {
                return false;
            }

            recoveryTokens -= 1d;
            outstandingRecovery = true;
            recoveryRequestTime = now;

            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                WriteFrameHeader(writer, Binding, FrameKindRecovery);
                // After the shared header, the body carries the current committed revision (0
                // before any commit) followed by the Int32 value 1.
                writer.Write(CommittedRevision);
                writer.Write(1);
                recoveryFrame = stream.ToArray();
                return true;
            }
        }

        /// <summary>
        /// Accepts a finite, non-negative time no earlier than the last one Poll recorded; equal
        /// times are allowed. Only Poll advances lastNow.
        /// </summary>
        private bool IsAcceptableNow(double now)
        {
            if (!CoreLimits.Finite(now) || now < 0d)
            {
                return false;
            }

            return !(lastNow >= 0d && now < lastNow);
        }

        /// <summary>
        /// Every rejection discards the partial assembly, so chunks buffered so far must arrive
        /// again.
        /// </summary>
        private TransportFrameResult Reject(string diagnostic)
        {
            DropPartialAssembly();
            return TransportFrameResult.Rejected(diagnostic);
        }

        /// <summary>
        /// Returns every assembly field to the idle state; assemblingRevision being 0 is what the
        /// other methods test.
        /// </summary>
        private void DropPartialAssembly()
        {
            assemblingRevision = 0L;
            assemblingBaseRevision = 0L;
            assemblingTotalChunks = 0;
            assemblingTotalSize = 0;
            assemblingSha256 = null;
            assemblingStartTime = 0d;
            receivedChunks.Clear();
            cumulativeRetainedBytes = 0L;
        }

        /// <summary>
        /// Parses the reassembled snapshot: header, removed keys, entity records, then the fog
        /// grid, with nothing after. Only if every check passes does it replace CommittedRevision,
        /// CommittedProjection and committedEntities together. Any failure or exception returns
        /// false and leaves the previous committed state untouched.
        /// </summary>
        private bool TryDecodeAndCommit(byte[] data, long expectedWireRev, long expectedBaseRev, Dictionary<int, ReceivedChunk> chunks, out ViewProjection committedProj)
        {
            committedProj = null;

            try
            {
                using (MemoryStream stream = new MemoryStream(data, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadUInt32() != SnapshotMagic)
                    {
                        return false;
                    }

                    if (reader.ReadByte() != ProtocolVersion)
                    {
                        return false;
                    }

                    if (reader.ReadByte() != SnapshotFormat)
                    {
                        return false;
                    }

                    if (!TryReadBool(reader, out bool isDelta))
                    {
                        return false;
                    }

                    // The delta flag in the payload must agree with the frame header, where a base
                    // revision above 0 means a delta.
                    if (isDelta != (expectedBaseRev > 0L))
                    {
                        return false;
                    }

                    long revision = reader.ReadInt64();
                    long baseRevision = reader.ReadInt64();
                    double serverTime = reader.ReadDouble();

                    if (revision != expectedWireRev || baseRevision != expectedBaseRev)
                    {
                        return false;
                    }

                    if (!CoreLimits.Finite(serverTime) || serverTime < 0d)
                    {
                        return false;
                    }

                    int removedCount = reader.ReadInt32();
                    if (removedCount < 0 || removedCount > MaxEntities)
                    {
                        return false;
                    }

                    // Full snapshots cannot list removals.
                    if (!isDelta && removedCount != 0)
                    {
                        return false;
                    }

                    // Byte range of every removed-key and entity record in the snapshot, later
                    // matched against chunk boundaries.
                    List<(int Start, int End)> recordRanges = new List<(int Start, int End)>();
                    List<EntityKey> removedKeys = new List<EntityKey>(removedCount);
                    HashSet<EntityKey> removedSet = new HashSet<EntityKey>();
                    EntityKey previousKey = default(EntityKey);

                    for (int index = 0; index < removedCount; index++)
                    {
                        int recordStart = (int)stream.Position;
                        if (!TryReadKey(reader, out EntityKey key))
                        {
                            return false;
                        }

                        // Keys must be strictly increasing by kind then id, which also rules out
                        // duplicates within each list.
                        if (index > 0 && CompareKey(previousKey, key) >= 0)
                        {
                            return false;
                        }

                        previousKey = key;
                        removedKeys.Add(key);
                        removedSet.Add(key);
                        recordRanges.Add((recordStart, (int)stream.Position));
                    }

                    int entityCount = reader.ReadInt32();
                    if (entityCount < 0 || entityCount > MaxEntities)
                    {
                        return false;
                    }

                    List<ViewEntityDto> entities = new List<ViewEntityDto>(entityCount);
                    previousKey = default(EntityKey);

                    for (int index = 0; index < entityCount; index++)
                    {
                        int recordStart = (int)stream.Position;
                        if (!TryReadKey(reader, out EntityKey key))
                        {
                            return false;
                        }

                        if (index > 0 && CompareKey(previousKey, key) >= 0)
                        {
                            return false;
                        }

                        // An entity may not appear both as removed and as present in the same
                        // snapshot.
                        if (removedSet.Contains(key))
                        {
                            return false;
                        }

                        previousKey = key;

                        long sourceSequence = reader.ReadInt64();
                        if (sourceSequence < -MaxSafeInteger || sourceSequence > MaxSafeInteger)
                        {
                            return false;
                        }

                        int entityRevision = reader.ReadInt32();
                        if (entityRevision < 0 || entityRevision > MaxEntityRevision)
                        {
                            return false;
                        }

                        string definitionId = TransportProbe.ReadCappedUtf8(reader, 64);
                        if (!CoreLimits.DefinitionId(definitionId))
                        {
                            return false;
                        }

                        double x = reader.ReadDouble();
                        double y = reader.ReadDouble();
                        double z = reader.ReadDouble();
                        WorldPosition position = new WorldPosition(x, y, z);
                        if (!position.IsFinite)
                        {
                            return false;
                        }

                        double radius = reader.ReadDouble();
                        if (!CoreLimits.Finite(radius) || radius < 0d)
                        {
                            return false;
                        }

                        if (!TryReadBool(reader, out bool hasHealth))
                        {
                            return false;
                        }

                        // Health and shield are read and range-checked even when their has-flags
                        // are false.
                        double health = reader.ReadDouble();
                        if (!IsUnitFraction(health))
                        {
                            return false;
                        }

                        if (!TryReadBool(reader, out bool hasShield))
                        {
                            return false;
                        }

                        double shield = reader.ReadDouble();
                        if (!IsUnitFraction(shield))
                        {
                            return false;
                        }

                        byte flags = reader.ReadByte();
                        if ((flags & ~OptionalFieldMask) != 0)
                        {
                            return false;
                        }

                        bool hasTargetKey = (flags & FlagTargetKey) != 0;
                        bool hasTargetPosition = (flags & FlagTargetPosition) != 0;
                        bool hasFacing = (flags & FlagFacing) != 0;

                        EntityKey? targetKey = null;
                        WorldPosition? targetPosition = null;
                        double? facing = null;

                        // A target position or facing is valid only alongside a target key. For
                        // example, flags 2 alone is rejected, while flags 7 reads all three.
                        if (hasTargetKey)
                        {
                            if (!TryReadKey(reader, out EntityKey target))
                            {
                                return false;
                            }

                            targetKey = target;
                        }
                        else if (hasTargetPosition || hasFacing)
                        {
                            return false;
                        }

                        if (hasTargetPosition)
                        {
                            double targetX = reader.ReadDouble();
                            double targetY = reader.ReadDouble();
                            double targetZ = reader.ReadDouble();
                            WorldPosition target = new WorldPosition(targetX, targetY, targetZ);
                            if (!target.IsFinite)
                            {
                                return false;
                            }

                            targetPosition = target;
                        }

                        if (hasFacing)
                        {
                            double value = reader.ReadDouble();
                            if (!CoreLimits.Finite(value))
                            {
                                return false;
                            }

                            facing = value;
                        }

                        // Kind comes from the key; the trailing arguments are fixed values (0,
                        // false, false, default faction) rather than values read from the payload.
                        entities.Add(new ViewEntityDto(key, sourceSequence, entityRevision, key.Kind, definitionId, position, radius, hasHealth, health, hasShield, shield, targetKey, targetPosition, facing, 0, false, false, default(Faction)));
                        recordRanges.Add((recordStart, (int)stream.Position));
                    }

                    long fogRevision = reader.ReadInt64();
                    if (fogRevision < 0L || fogRevision > MaxSafeInteger)
                    {
                        return false;
                    }

                    int fogWidth = reader.ReadInt32();
                    int fogHeight = reader.ReadInt32();
                    if (fogWidth <= 0 || fogHeight <= 0)
                    {
                        return false;
                    }

                    // The product is computed in long so that a large width times height cannot
                    // overflow before the cap check.
                    long cellCount = (long)fogWidth * fogHeight;
                    if (cellCount <= 0L || cellCount > MaxFogCells)
                    {
                        return false;
                    }

                    if (!TryReadBool(reader, out bool allVisible))
                    {
                        return false;
                    }

                    // Four 2-bit cells fit in each byte, so 10 cells need (10 + 3) / 4 = 3 bytes.
                    int packedLength = reader.ReadInt32();
                    if (packedLength != (int)((cellCount + 3L) / 4L))
                    {
                        return false;
                    }

                    byte[] packedCells = reader.ReadBytes(packedLength);
                    if (packedCells.Length != packedLength)
                    {
                        return false;
                    }

                    if (stream.Position != stream.Length)
                    {
                        return false;
                    }

                    // Bits past the last cell must be zero. With 10 cells, the last byte holds 2
                    // cells in its low 4 bits, so mask 0xF0 must be clear.
                    int cellsInLastByte = (int)(cellCount % 4L);
                    if (cellsInLastByte != 0 && packedLength > 0)
                    {
                        int unusedBitsMask = ~((1 << (cellsInLastByte * 2)) - 1) & 0xFF;
                        if ((packedCells[packedLength - 1] & unusedBitsMask) != 0)
                        {
                            return false;
                        }
                    }

                    List<int> visibleCells = new List<int>();
                    List<int> seenCells = new List<int>();
                    for (int cell = 0; cell < cellCount; cell++)
                    {
                        // Cell n sits in byte n/4 at bit 2×(n%4); for example, cell 5 occupies
                        // bits 2–3 of byte 1.
                        int state = (packedCells[cell / 4] >> (cell % 4 * 2)) & 3;
                        if (state > FogVisible)
                        {
                            return false;
                        }

                        // allVisible requires every cell to be encoded as visible.
                        if (allVisible && state != FogVisible)
                        {
                            return false;
                        }

                        // Visible cells also count as seen.
                        if (state == FogVisible)
                        {
                            visibleCells.Add(cell);
                            seenCells.Add(cell);
                        }
                        else if (state == FogExplored)
                        {
                            seenCells.Add(cell);
                        }
                    }

                    // Each chunk's declared entity count must equal the number of records (removed
                    // keys and entities) overlapping its byte range, and no record may cross a
                    // chunk boundary. Example: chunk 0 covering bytes 0–59 with records at 20–40
                    // and 40–70 fails because the second record straddles byte 60.
                    for (int index = 0; index < assemblingTotalChunks; index++)
                    {
                        if (!chunks.TryGetValue(index, out ReceivedChunk chunk))
                        {
                            return false;
                        }

                        long chunkStart = chunk.Offset;
                        long chunkEnd = chunk.Offset + chunk.Length;
                        int recordsInChunk = 0;

                        foreach ((int Start, int End) range in recordRanges)
                        {
                            if (range.Start < chunkEnd && range.End > chunkStart)
                            {
                                if (range.Start < chunkStart || range.End > chunkEnd)
                                {
                                    return false;
                                }

                                recordsInChunk++;
                            }
                        }

                        if (recordsInChunk != chunk.EntityCount)
                        {
                            return false;
                        }
                    }

                    // The fog's team comes from the binding, not from the payload.
                    ViewFogDto fog = new ViewFogDto(fogRevision, Binding.ViewerTeam, fogWidth, fogHeight, visibleCells.AsReadOnly(), seenCells.AsReadOnly(), allVisible);

                    Dictionary<EntityKey, ViewEntityDto> merged;
                    if (isDelta)
                    {
                        if (committedEntities == null)
                        {
                            return false;
                        }

                        // A delta starts from a copy of the committed set, so a later failure
                        // leaves committedEntities unchanged. Each removed key must exist, and
                        // listed entities replace or add by key.
                        merged = new Dictionary<EntityKey, ViewEntityDto>(committedEntities);

                        foreach (EntityKey removedKey in removedKeys)
                        {
                            if (!merged.Remove(removedKey))
                            {
                                return false;
                            }
                        }

                        foreach (ViewEntityDto entity in entities)
                        {
                            merged[entity.Key] = entity;
                        }
                    }
                    else
                    {
                        // Add cannot hit a duplicate here because keys were already checked as
                        // strictly increasing.
                        merged = new Dictionary<EntityKey, ViewEntityDto>();
                        foreach (ViewEntityDto entity in entities)
                        {
                            merged.Add(entity.Key, entity);
                        }
                    }

                    // The cap applies to the merged set, since a delta can grow the set past the
                    // size of any single payload.
                    if (merged.Count > MaxEntities)
                    {
                        return false;
                    }

                    // Every target key must name an entity in the merged set.
                    foreach (ViewEntityDto entity in merged.Values)
                    {
                        if (entity.TargetKey.HasValue && !merged.ContainsKey(entity.TargetKey.Value))
                        {
                            return false;
                        }
                    }

                    List<ViewEntityDto> ordered = new List<ViewEntityDto>(merged.Values);
                    // Projection entities are ordered by kind, then id.
                    ordered.Sort((left, right) => CompareKey(left.Key, right.Key));

                    committedProj = new ViewProjection(
                        Binding.ContentIdentity,
                        Binding.RulesVersion,
                        revision,
                        serverTime,
                        Binding.ViewerTeam,
                        Binding.Stamp,
                        ordered.AsReadOnly(),
                        Array.Empty<ProjectedReadoutDto>(),
                        fog,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null);

                    // State is committed only here, after every check has passed.
                    CommittedRevision = revision;
                    CommittedProjection = committedProj;
                    committedEntities = merged;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a kind byte (1–3) and a positive id; the key's match uid comes from the binding,
        /// not from the wire.
        /// </summary>
        private bool TryReadKey(BinaryReader reader, out EntityKey key)
        {
            key = default(EntityKey);

            byte kind = reader.ReadByte();
            if (kind < MinEntityKind || kind > MaxEntityKind)
            {
                return false;
            }

            long id = reader.ReadInt64();
            if (!CoreLimits.PositiveId(id))
            {
                return false;
            }

            key = new EntityKey(Binding.Stamp.MatchUid, (EntityKind)kind, id);
            return true;
        }

        /// <summary>
        /// Only bytes 0 and 1 are valid. The value is still set when the method returns false, so
        /// callers must check the result first.
        /// </summary>
        private static bool TryReadBool(BinaryReader reader, out bool value)
        {
            byte raw = reader.ReadByte();
            value = raw == 1;
            return raw <= 1;
        }

        private static bool IsUnitFraction(double value)
        {
            return CoreLimits.Finite(value) && value >= 0d && value <= 1d;
        }

        /// <summary>
        /// Writes the same header fields, in the same order and with the same caps, that
        /// ReceiveFrame reads and matches against the binding.
        /// </summary>
        private static void WriteFrameHeader(BinaryWriter writer, RecipientBinding binding, byte frameKind)
        {
            writer.Write(FrameMagic);
            writer.Write(ProtocolVersion);
            writer.Write(frameKind);
            TransportProbe.WriteCappedUtf8(writer, binding.Stamp.MatchUid, 32);
            writer.Write(binding.Stamp.Epoch);
            writer.Write(binding.Stamp.Generation);
            writer.Write(binding.ViewerTeam);
            TransportProbe.WriteCappedUtf8(writer, binding.SessionId, 128);
            writer.Write(binding.SessionGeneration);
            TransportProbe.WriteCappedUtf8(writer, binding.ContentIdentity, 128);
            TransportProbe.WriteCappedUtf8(writer, binding.RulesVersion, 128);
        }

        private static byte[] CreateAckFrame(RecipientBinding binding, long ackRevision, byte[] digest)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                WriteFrameHeader(writer, binding, FrameKindAck);
                writer.Write(ackRevision);
                writer.Write(digest);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Orders by kind, then id, ignoring the match uid, since every key built here carries the
        /// binding's uid.
        /// </summary>
        private static int CompareKey(EntityKey a, EntityKey b)
        {
            if (a.Kind != b.Kind)
            {
                return a.Kind.CompareTo(b.Kind);
            }

            return a.Id.CompareTo(b.Id);
        }

        /// <summary>
        /// One buffered chunk: its placement in the snapshot, its declared record count and its
        /// payload bytes.
        /// </summary>
        private sealed class ReceivedChunk
        {
            public ReceivedChunk(long offset, int length, int entityCount, byte[] payload)
            {
                Offset = offset;
                Length = length;
                EntityCount = entityCount;
                Payload = payload;
            }

            public long Offset { get; }

            public int Length { get; }

            public int EntityCount { get; }

            public byte[] Payload { get; }
        }
    }
}
