/*
 * Provides the bounds and format checks for identifiers, numbers and positions, and the immutable
 * value types that use them to describe entities. WorldPosition.IsFinite and EntityKey.IsValid
 * both delegate to CoreLimits, so any change to a limit changes which positions and keys are
 * accepted. EntityState is built only inside this assembly, and With is how it is updated: each
 * update returns a new instance, and the original is never changed.
 */
using System;
using QuariRen.Definitions;

namespace QuariRen.Core;

public static class CoreLimits
{
      /// <summary>
      /// This is 2^53 − 1, the largest value up to which a double represents every integer exactly,
      /// so an id passing PositiveId survives a round trip through a double.
      /// </summary>
      public const long MaxExactInteger = 9007199254740991L;
      public const int MaxSelection = 30, MaxActors = 64, MaxEntities = 16384, MaxPendingCommands = 256,
                 MaxScheduledEvents = 1024, MaxDrain = 64;

      /// <summary>
      /// Rejects NaN and both infinities, so only ordinary numbers pass.
      /// </summary>
      public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
      public static bool PositiveId(long value) => value > 0 && value <= MaxExactInteger;

      /// <summary>
      /// Accepts 1 to 64 characters, starting with an ASCII letter, followed by ASCII letters,
      /// digits or underscores. For example, "tank_2" passes, while "2tank" and "tank-2" fail.
      /// </summary>
      public static bool DefinitionId(string value)
      {
            if (string.IsNullOrEmpty(value) ||
               value.Length > 64 ||
               !Letter(value[0]))
                  return false;
            for (int i = 1; i < value.Length; i++)
                  if (!Letter(value[i]) && (value[i] < '0' || value[i] > '9') && value[i] != '_')
                        return false;
            return true;
      }

      private static bool Letter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

      /// <summary>
      /// Requires exactly 32 lowercase hexadecimal characters, so an uppercase "A" fails, as does a
      /// 31-character string.
      /// </summary>
      public static bool MatchUid(string value)
      {
            if (value == null ||
                value.Length != 32)
                  return false;
            foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
      }
}

public readonly struct WorldPosition(double x, double y, double z) : IEquatable<WorldPosition>
{
      public double X { get; } = x;
      public double Y { get; } = y;
      public double Z { get; } = z;
      public bool IsFinite => CoreLimits.Finite(X) && CoreLimits.Finite(Y) && CoreLimits.Finite(Z);
      /// <summary>
      /// double.Equals treats NaN as equal to NaN, so two non-finite positions can still compare
      /// equal.
      /// </summary>
      public bool Equals(WorldPosition other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
      public override bool Equals(object obj) => obj is WorldPosition value && Equals(value);
      /// <summary>
      /// Because XOR is symmetric, positions whose coordinates are swapped, such as (1,2,3) and
      /// (2,1,3), get the same hash.
      /// </summary>
      public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
}

public readonly struct EntityKey(string matchUid, EntityKind kind, long id) : IEquatable<EntityKey>
{
      public string MatchUid { get; } = matchUid;
      public EntityKind Kind { get; } = kind;
      public long Id { get; } = id;
      /// <summary>
      /// Relies on Unit and Resource being the first and last EntityKind values; adding a kind outside
      /// that range makes its keys invalid.
      /// </summary>
      public bool IsValid => CoreLimits.MatchUid(MatchUid) && Kind >= EntityKind.Unit && Kind <= EntityKind.Resource &&
                             CoreLimits.PositiveId(Id);
      /// <summary>
      /// MatchUid is compared ordinally and case-sensitively, which matches the lowercase-only rule
      /// in CoreLimits.MatchUid.
      /// </summary>
      public bool Equals(EntityKey other) => MatchUid == other.MatchUid && Kind == other.Kind && Id == other.Id;
      public override bool Equals(object obj) => obj is EntityKey value && Equals(value);
      /// <summary>
      /// A null MatchUid hashes as 0 instead of throwing, so a default key can still be hashed.
      /// </summary>
      public override int GetHashCode() => (MatchUid?.GetHashCode() ?? 0) ^ (int)Kind ^ Id.GetHashCode();
}

public sealed class EntityState
{
      public EntityKey Key { get; }
      public string DefinitionId { get; }
      public long Owner { get; }
      public WorldPosition Position { get; }
      public double HeadingRadians { get; }
      public double HitPoints { get; }
      public double MaxHitPoints { get; }
      public double ResourceAmount { get; }
      internal EntityState(EntityKey key, string definitionId, long owner, WorldPosition position,
                           double heading, double hp, double maxHp, double resourceAmount)
      { Key = key; DefinitionId = definitionId; Owner = owner; Position = position;
        HeadingRadians = heading; HitPoints = hp; MaxHitPoints = maxHp; ResourceAmount = resourceAmount; }
      /// <summary>
      /// Copies Key, DefinitionId and MaxHitPoints unchanged and performs no validation on the new
      /// values.
      /// </summary>
      internal EntityState With(long owner, WorldPosition position, double heading, double hp, double amount) =>
            new(Key, DefinitionId, owner, position, heading, hp, MaxHitPoints, amount);
}
