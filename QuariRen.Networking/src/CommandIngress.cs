/*
 * Converts CommandRequest objects to and from a compact little-endian binary message, and rejects
 * anything malformed. TryEncode validates the request, writes a fixed header, then writes a body
 * whose layout Shape picks from the command kind. TryDecode reads the same layout in the same
 * order and checks counts, lengths and flags as it goes. It then runs the finished request through
 * Valid, so both directions enforce the same rules. Both methods report failure by returning false
 * with a null out value rather than throwing.
 */
using System;
using System.IO;
using System.Text;
using QuariRen.Core;

namespace QuariRen.Networking {
  public static class CommandIngress {
    /// <summary>
    /// Applies to the whole message, header included. Decode rejects larger input before parsing,
    /// and encode throws away its output if it grows past this.
    /// </summary>
    public const int MaxMessageBytes = 4096;
    public const uint Magic = 1296253763u;
    public const byte FramingVersion = 1;
    /// <summary>
    /// 55 bytes: magic 4, framing version 1, protocol version 1, kind 1, match UID 32, epoch 8,
    /// sequence 8. Every well-formed message adds a body of at least one byte after this.
    /// </summary>
    private const int HeaderBytes = 4 + 1 + 1 + 1 + 32 + 8 + 8;

    public static bool TryEncode(CommandRequest request, out byte[] message) {
      message = null;
      // Any exception raised while writing, such as text the throwing UTF-8 encoder cannot encode,
      // lands in the catch and yields false with a null message.
      try {
        // Validation runs before any bytes are written, so a selection count is at most 30 and
        // fits the single count byte WriteIds emits.
        if (!Valid(request)) return false;
        using (MemoryStream stream = new MemoryStream(512)) {
          using (BinaryWriter writer = new BinaryWriter(stream, Utf8, true)) {
            writer.Write(Magic);
            writer.Write(FramingVersion);
            writer.Write((byte)request.ProtocolVersion);
            writer.Write((byte)request.Kind);
            WriteUid(writer, request.MatchUid); writer.Write(request.Epoch); writer.Write(request.Sequence);
            CommandPayload payload = request.Payload;
            // Each case writes fields in exactly the order the matching TryDecode case reads them.
            // For example, Move with two units is 55 header bytes, plus 1 count byte, 16 id bytes
            // and 24 position bytes, 96 bytes in all.
            switch (Shape(request.Kind)) {
              case 1: WriteIds(writer, payload); break;
              case 2: WriteIds(writer, payload); WritePosition(writer, payload.Position); break;
              case 3: WriteIds(writer, payload); WriteTarget(writer, payload.Target); break;
              case 4: WriteIds(writer, payload); writer.Write((byte)payload.Stance); break;
              case 5: WriteIds(writer, payload); WriteText(writer, payload.Ability); break;
              case 6: WriteTarget(writer, payload.Target); break;
              case 7: WriteTarget(writer, payload.Target); WritePosition(writer, payload.Position); break;
              case 8: WriteTarget(writer, payload.Target); WriteText(writer, payload.Definition); break;
              // An optional value is a presence byte of 0 or 1, and the value follows only when
              // the byte is 1. TryDecode reads it back through ReadPresence.
              case 9: WriteTarget(writer, payload.Target); writer.Write((byte)(payload.QueueIndex.HasValue ? 1 : 0));
                if (payload.QueueIndex.HasValue) writer.Write(payload.QueueIndex.Value); WriteText(writer, payload.Definition); break;
              case 10: WriteText(writer, payload.Definition); writer.Write(payload.GridX); writer.Write(payload.GridZ); break;
              case 11: WritePosition(writer, payload.Position); WriteText(writer, payload.Ability); break;
              case 12: writer.Write((byte)(payload.KnownRevision.HasValue ? 1 : 0));
                if (payload.KnownRevision.HasValue) writer.Write(payload.KnownRevision.Value); break;
              default: return false;
            }
            // The size is checked only after the whole body is written, because text lengths are
            // not known in advance.
            if (stream.Length > MaxMessageBytes) return false;
            message = stream.ToArray(); return true;
          }
        }
      } catch (Exception) { message = null; return false; }
    }

    public static bool TryDecode(byte[] message, out CommandRequest request) {
      request = null;
      // This cheap length check runs before any parsing, so input outside 55 to 4096 bytes is
      // rejected without building a reader.
      if (message == null || message.Length < HeaderBytes || message.Length > MaxMessageBytes) return false;
      try {
        using (MemoryStream stream = new MemoryStream(message, false)) {
          using (BinaryReader reader = new BinaryReader(stream, Utf8, true)) {
            // The third byte is the protocol version, and only version 1 is accepted. The decoded
            // request is built with that same value.
            if (reader.ReadUInt32() != Magic || reader.ReadByte() != FramingVersion || reader.ReadByte() != 1) return false;
            // The kind byte is cast without a range check. An unknown value gets shape 0 from
            // Shape and is rejected.
            CommandKind kind = (CommandKind)reader.ReadByte(); int shape = Shape(kind);
            if (shape == 0) return false;
            string uid = ReadUid(reader); long epoch = reader.ReadInt64(), sequence = reader.ReadInt64();
            // Epoch and sequence are checked here to fail early; Valid checks them again at the
            // end.
            if (!CoreLimits.PositiveId(epoch) || !CoreLimits.PositiveId(sequence)) return false;
            CommandPayload payload;
            switch (shape) {
              case 1: payload = CommandPayload.Units(ReadIds(reader)); break;
              case 2: payload = CommandPayload.UnitsAt(ReadIds(reader), ReadPosition(reader)); break;
              case 3: payload = CommandPayload.UnitsTarget(ReadIds(reader), ReadTarget(reader)); break;
              case 4: payload = CommandPayload.UnitsStance(ReadIds(reader), (UnitStance)reader.ReadByte()); break;
              case 5: payload = CommandPayload.UnitsAbility(ReadIds(reader), ReadText(reader, 32, true)); break;
              case 6: payload = CommandPayload.Entity(ReadTarget(reader)); break;
              case 7: payload = CommandPayload.BuildingAt(ReadTarget(reader), ReadPosition(reader)); break;
              case 8: payload = CommandPayload.Production(ReadTarget(reader), ReadText(reader, 64, false)); break;
              // The optional queue index comes before the definition, which may be null.
              case 9: EntityKey target = ReadTarget(reader); int? index = ReadPresence(reader) ? (int?)reader.ReadInt32() : null;
                payload = CommandPayload.Cancellation(target, index, ReadText(reader, 64, true)); break;
              case 10: payload = CommandPayload.Placement(ReadText(reader, 64, false), reader.ReadInt32(), reader.ReadInt32()); break;
              case 11: WorldPosition position = ReadPosition(reader); string ability = ReadText(reader, 32, true);
                // A null ability decodes as a plain position payload, and any ability text gives a
                // strike payload.
                payload = ability == null ? CommandPayload.At(position) : CommandPayload.StrikeAt(position, ability); break;
              case 12: payload = CommandPayload.Snapshot(ReadPresence(reader) ? (long?)reader.ReadInt64() : null); break;
              default: return false;
            }
            // Any unread trailing bytes make the message invalid, so each accepted message has
            // exactly one encoding of its fields.
            if (stream.Position != stream.Length) return false;
            CommandRequest decoded = new CommandRequest(uid, epoch, sequence, kind, payload, 1);
            // Cross-field rules are checked only here, such as a target sharing the request's
            // match UID or a building or unit target kind.
            if (!Valid(decoded)) return false;
            request = decoded; return true;
          }
        }
      } catch (Exception) { request = null; return false; }
    }

    /// <summary>
    /// Groups command kinds by payload layout, and the number selects the layout in encoding,
    /// decoding and Valid. Returning 0 marks a kind with no wire form.
    /// </summary>
    private static int Shape(CommandKind kind) {
      switch (kind) {
        case CommandKind.Stop: case CommandKind.Scatter: case CommandKind.ExitStructure: return 1;
        case CommandKind.Move: case CommandKind.AttackMove: case CommandKind.QueueMove: case CommandKind.ReverseMove: case CommandKind.EnterStructure: case CommandKind.AttackStructure: return 2;
        case CommandKind.AttackTarget: case CommandKind.LoadTransport: return 3;
        case CommandKind.SetStance: return 4;
        case CommandKind.UseUnitAbility: return 5;
        case CommandKind.UnloadTransport: case CommandKind.SellBuilding: case CommandKind.RepairBuilding: return 6;
        case CommandKind.SetRallyPoint: return 7;
        case CommandKind.ProduceUnit: return 8;
        case CommandKind.CancelProduction: return 9;
        case CommandKind.PlaceBuilding: return 10;
        case CommandKind.IonStrike: case CommandKind.Airdrop: return 11;
        case CommandKind.RequestFullSnapshot: return 12;
        default: return 0;
      }
    }

    /// <summary>
    /// Both directions share this check. It covers header fields, then rules that depend on the
    /// shape and on the specific kind.
    /// </summary>
    private static bool Valid(CommandRequest request) {
      if (request == null || request.ProtocolVersion != 1 || !CoreLimits.MatchUid(request.MatchUid) || !CoreLimits.PositiveId(request.Epoch) || !CoreLimits.PositiveId(request.Sequence) || request.Payload == null) return false;
      CommandPayload p = request.Payload; int shape = Shape(request.Kind);
      // The payload's own discriminator must agree with the kind's shape. Shapes 1 to 5 carry a
      // unit selection of 1 to 30 ids, and other shapes allow none to 30.
      if (shape == 0 || p.ShapeDiscriminator != shape || p.Selection.Count > 30 || (shape <= 5 && p.Selection.Count == 0)) return false;
      foreach (long id in p.Selection) if (!CoreLimits.PositiveId(id)) return false;
      // Only shapes that serialize a position require it to be finite.
      if (shape == 2 || shape == 7 || shape == 11) { if (!p.Position.IsFinite) return false; }
      if (shape == 3 || shape >= 6 && shape <= 9) {
        // A target must belong to the same match and can never be a resource.
        if (!p.Target.IsValid || p.Target.MatchUid != request.MatchUid || p.Target.Kind == EntityKind.Resource) return false;
        // Shapes 7 to 9, sell and repair need a building target; loading and unloading need a
        // unit.
        if ((shape >= 7 || request.Kind == CommandKind.SellBuilding || request.Kind == CommandKind.RepairBuilding) && p.Target.Kind != EntityKind.Building) return false;
        if ((request.Kind == CommandKind.LoadTransport || request.Kind == CommandKind.UnloadTransport) && p.Target.Kind != EntityKind.Unit) return false;
      }
      // Stance values 0 to 2 are the only ones accepted.
      if (shape == 4 && ((int)p.Stance < 0 || (int)p.Stance > 2)) return false;
      // A unit ability may be null, empty, one of the four listed names, or any name
      // GameplayConfig accepts as tactical.
      if (shape == 5 && p.Ability != null && p.Ability != "" && p.Ability != "Sprint" && p.Ability != "TurboEscape" && p.Ability != "SupplyDeploy" && p.Ability != "LoadDecoy" && !GameplayConfig.IsTacticalAbility(p.Ability)) return false;
      // IonStrike allows no ability or "ion" or "nuke". Airdrop must have none.
      if (request.Kind == CommandKind.IonStrike && p.Ability != null && p.Ability != "ion" && p.Ability != "nuke") return false;
      if (request.Kind == CommandKind.Airdrop && p.Ability != null) return false;
      // Production and placement require a definition id. For cancellation it is optional.
      if (shape == 8 || shape == 10) { if (!CoreLimits.DefinitionId(p.Definition)) return false; }
      // The queue index, when present, must be 1 to 64.
      if (shape == 9 && ((p.Definition != null && !CoreLimits.DefinitionId(p.Definition)) || (p.QueueIndex.HasValue && (p.QueueIndex.Value < 1 || p.QueueIndex.Value > 64)))) return false;
      // Grid cells range over 0 to 2047 on both axes.
      if (shape == 10 && (p.GridX < 0 || p.GridZ < 0 || p.GridX >= 2048 || p.GridZ >= 2048)) return false;
      if (shape == 12 && (p.KnownRevision.HasValue && (p.KnownRevision.Value < 0L || p.KnownRevision.Value > 9007199254740991L))) return false;
      return true;
    }

    /// <summary>
    /// No length prefix is written. ReadUid reads exactly 32 bytes back, so the encoded UID must be
    /// that long for the rest of the message to line up.
    /// </summary>
    private static void WriteUid(BinaryWriter writer, string uid) { writer.Write(Utf8.GetBytes(uid)); }
    /// <summary>
    /// The count is written as one byte ahead of the ids, which ReadIds requires to be 1 to 30.
    /// </summary>
    private static void WriteIds(BinaryWriter writer, CommandPayload payload) { writer.Write((byte)payload.Selection.Count); foreach (long id in payload.Selection) writer.Write(id); }
    private static void WritePosition(BinaryWriter writer, WorldPosition position) { writer.Write(position.X); writer.Write(position.Y); writer.Write(position.Z); }
    private static void WriteTarget(BinaryWriter writer, EntityKey target) { writer.Write((byte)target.Kind); WriteUid(writer, target.MatchUid); writer.Write(target.Id); }
    /// <summary>
    /// 0xFFFF is the null marker, so a present string's byte length must be below 65535.
    /// </summary>
    private static void WriteText(BinaryWriter writer, string value) { if (value == null) { writer.Write((ushort)0xffff); return; } byte[] bytes = Utf8.GetBytes(value); writer.Write((ushort)bytes.Length); writer.Write(bytes); }
    /// <summary>
    /// BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so this
    /// check turns a short read into a FormatException.
    /// </summary>
    private static void Require(BinaryReader reader, int bytes) { if (bytes < 0 || reader.BaseStream.Length - reader.BaseStream.Position < bytes) throw new FormatException("Truncated command."); }
    private static string ReadUid(BinaryReader reader) { Require(reader, 32); string uid = Utf8.GetString(reader.ReadBytes(32)); if (!CoreLimits.MatchUid(uid)) throw new FormatException("Invalid match UID."); return uid; }
    /// <summary>
    /// The byte length is confirmed before the array is sized. At most 30 ids means at most 240
    /// bytes.
    /// </summary>
    private static long[] ReadIds(BinaryReader reader) { int count = reader.ReadByte(); if (count < 1 || count > 30) throw new FormatException("Invalid selection count."); Require(reader, count * 8); long[] ids = new long[count]; for (int i = 0; i < count; i++) { ids[i] = reader.ReadInt64(); if (!CoreLimits.PositiveId(ids[i])) throw new FormatException("Invalid unit ID."); } return ids; }
    private static WorldPosition ReadPosition(BinaryReader reader) { WorldPosition position = new WorldPosition(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()); if (!position.IsFinite) throw new FormatException("Non-finite position."); return position; }
    /// <summary>
    /// The kind and id are not checked here. Valid checks them after the whole message is read.
    /// </summary>
    private static EntityKey ReadTarget(BinaryReader reader) { EntityKind kind = (EntityKind)reader.ReadByte(); string uid = ReadUid(reader); long id = reader.ReadInt64(); return new EntityKey(uid, kind, id); }
    private static bool ReadPresence(BinaryReader reader) { byte flag = reader.ReadByte(); if (flag > 1) throw new FormatException("Invalid presence flag."); return flag == 1; }
    /// <summary>
    /// The limit is passed in by the caller: 32 bytes for abilities and 64 for definitions. A null
    /// marker is accepted only when nullable is true.
    /// </summary>
    private static string ReadText(BinaryReader reader, int maxBytes, bool nullable) { ushort length = reader.ReadUInt16(); if (length == 0xffff) { if (!nullable) throw new FormatException("Missing text."); return null; } if (length > maxBytes) throw new FormatException("Text limit exceeded."); Require(reader, length); return Utf8.GetString(reader.ReadBytes(length)); }

    /// <summary>
    /// No byte-order mark is written. The encoder throws on invalid bytes, so malformed text makes
    /// decoding fail instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
  }
}
