/*
 * Holds mutable per-unit and per-building tuning values together with English and Romanian display
 * names.
 */
using QuariRen.Definitions;

namespace QuariRen.Core;

public sealed class UnitTuning
{
      /// <summary>
      /// Every numeric field defaults to 1.0 except SplashAdd, which defaults to 0.
      /// </summary>
      public double Cost = 1.0, BuildTime = 1.0, Hp = 1.0, Speed = 1.0, Damage = 1.0,
                    AttackInterval = 1.0, Range = 1.0, HarvestCapacity = 1.0, SplashAdd;
      public string NameEn = "", NameRo = "";
}

public sealed class BuildingTuning
{
      public double Cost = 1.0, BuildTime = 1.0, Hp = 1.0, Power = 1.0, DefenseDamage = 1.0, DefenseRange = 1.0;
      public string NameEn = "", NameRo = "";
}
