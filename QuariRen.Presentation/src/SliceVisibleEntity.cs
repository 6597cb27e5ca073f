using System;
using QuariRen.Core;
using QuariRen.Input;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Read-only, sanitized interaction view over a projection DTO. It forwards
    /// only the fields the input model needs (key, owner, team, kind, position,
    /// selection radius, liveness and definition id).
    ///
    /// This view is observable data and never mutates the simulation.
    /// </summary>
    public sealed class SliceVisibleEntity : IVisibleEntityView
    {
        public EntityKey Key { get; }
        public long Owner { get; }
        public int Team { get; }
        public EntityKind Kind { get; }
        public WorldPosition Position { get; }
        public double SelectionRadius { get; }
        public bool IsAlive { get; }
        public string DefinitionId { get; }

        public SliceVisibleEntity(ViewEntityDto dto)
            : this(dto, null)
        {
        }

        /// <summary>
        /// Builds a sanitized hit-test view, optionally overriding the wire Y
        /// with a finite display height so picking matches the rendered marker.
        /// Falls back to the original DTO position when no finite override is
        /// supplied.
        /// </summary>
        public SliceVisibleEntity(ViewEntityDto dto, double? renderY)
        {
            if (dto == null)
            {
                throw new ArgumentNullException("dto");
            }
            Key = dto.Key;
            Owner = dto.Owner;
            Team = dto.Team;
            Kind = dto.Kind;
            // A non-finite override is ignored, and the wire position is kept.
            Position = renderY.HasValue && CoreLimits.Finite(renderY.Value)
                ? new WorldPosition(dto.Position.X, renderY.Value, dto.Position.Z)
                : dto.Position;
            // A negative radius becomes 0, and so does a non-finite one, so the entity can never
            // be hit-tested.
            SelectionRadius = (CoreLimits.Finite(dto.SelectionRadius) ? Math.Max(0, dto.SelectionRadius) : 0);
            IsAlive = dto.IsAlive;
            DefinitionId = dto.DefinitionId;
        }
    }
}
