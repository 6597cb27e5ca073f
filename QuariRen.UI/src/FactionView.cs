using System;
using QuariRen.Core;

namespace QuariRen.UI
{
    /// <summary>
    /// The faction accent source for HUD views (multiplayer: by owner). The Bootstrap sets the
    /// resolver; without one, or when it throws, an entity reads as its own DTO faction.
    /// </summary>
    public static class FactionView
    {
        public static Func<ViewEntityDto, Faction> Resolver { get; set; }

        public static Faction For(ViewEntityDto dto)
        {
            if (dto == null) return default(Faction);
            try { return Resolver != null ? Resolver(dto) : dto.Faction; }
            catch { return dto.Faction; }
        }
    }
}
