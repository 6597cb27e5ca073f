using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Core;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Reusable buffers describing how the renderer should transition from its
    /// current spawned slice to a newly accepted authoritative projection.
    /// All collections are cleared at the start of every compute so old entity
    /// references can be garbage collected.
    /// </summary>
    public sealed class SliceSnapshotDiff
    {
        public readonly List<ViewEntityDto> Created = new List<ViewEntityDto>();
        public readonly List<ViewEntityDto> Updated = new List<ViewEntityDto>();
        public readonly List<EntityKey> Removed = new List<EntityKey>();
        public readonly Dictionary<EntityKey, ViewEntityDto> Accepted = new Dictionary<EntityKey, ViewEntityDto>();
        public int Rejected { get; internal set; }

        public void Clear()
        {
            Created.Clear();
            Updated.Clear();
            Removed.Clear();
            Accepted.Clear();
            Rejected = 0;
        }

        /// <summary>Static, safe projection target check.</summary>
        public static bool IsRenderable(ViewEntityDto dto, string matchUid)
        {
            if (dto == null)
            {
                return false;
            }
            if (!dto.Key.IsValid)
            {
                return false;
            }
            if (!string.Equals(dto.Key.MatchUid, matchUid, StringComparison.Ordinal))
            {
                return false;
            }
            if (dto.Kind != dto.Key.Kind)
            {
                return false;
            }
            WorldPosition position = dto.Position;
            if (!position.IsFinite)
            {
                return false;
            }
            if (Math.Abs(position.X) > 1e6
                || Math.Abs(position.Y) > 1e6
                || Math.Abs(position.Z) > 1e6)
            {
                return false;
            }
            if (dto.DefinitionId != null && dto.DefinitionId.Length > 64)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Computes <paramref name="result"/> from the currently spawned slice
        /// ids and an accepted full projection. Dedupes by EntityKey, rejects
        /// entities of another match inside the projection, caps at
        /// <paramref name="maxEntities"/>, and never touches Unity objects.
        /// </summary>
        public static void Compute(IReadOnlyDictionary<EntityKey, string> existing, ViewProjection projection, int maxEntities, SliceSnapshotDiff result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }
            result.Clear();
            // Negative caps become 0, so every entity is rejected. Caps above 16384 are held at
            // 16384.
            if (maxEntities < 0)
            {
                maxEntities = 0;
            }
            if (maxEntities > 16384)
            {
                maxEntities = 16384;
            }

            if (projection != null)
            {
                string matchUid = projection.Stamp.MatchUid;
                ReadOnlyCollection<ViewEntityDto> dtos = projection.Entities;
                for (int a = 0; a < dtos.Count; a++)
                {
                    ViewEntityDto dto = dtos[a];
                    // The first occurrence of a key wins. Later duplicates, entities that are not
                    // renderable and entities past the cap all count toward Rejected.
                    if (!IsRenderable(dto, matchUid) || result.Accepted.ContainsKey(dto.Key) || result.Accepted.Count >= maxEntities)
                    {
                        result.Rejected++;
                        continue;
                    }
                    result.Accepted.Add(dto.Key, dto);
                }
            }

            // An existing slice id whose key is gone or whose definition changed
            // produces a remove.
            if (existing != null)
            {
                foreach (KeyValuePair<EntityKey, string> e in existing)
                {
                    if (!result.Accepted.TryGetValue(e.Key, out ViewEntityDto current))
                    {
                        result.Removed.Add(e.Key);
                        continue;
                    }
                    // A changed definition id removes the old instance here, and the same key is
                    // then listed in Created rather than Updated, so it is rebuilt.
                    if (!string.Equals(e.Value, current.DefinitionId, StringComparison.Ordinal))
                    {
                        result.Removed.Add(e.Key);
                    }
                }
            }

            // Accepted in their original full-projection order (stable input order).
            foreach (KeyValuePair<EntityKey, ViewEntityDto> entry in result.Accepted)
            {
                if (existing != null && existing.TryGetValue(entry.Key, out string oldDef)
                    && string.Equals(oldDef, entry.Value.DefinitionId, StringComparison.Ordinal))
                {
                    result.Updated.Add(entry.Value);
                }
                else
                {
                    result.Created.Add(entry.Value);
                }
            }
        }
    }
}
