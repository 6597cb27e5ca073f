/*
 * Gathers fixed tuning for supply trucks and decoys with a few pure formulas over it, plus two
 * immutable records for truck state and blast results.
 */
using System;
using QuariRen.Definitions;

namespace QuariRen.Core;

public static class SupplyConfig
{
    public const string TruckId="SupplyTruck"; public const string DecoyId="Decoy"; public const string DecoyMimicId="HeavyTank"; public const string DeployAbility="SupplyDeploy"; public const string LoadDecoyAbility="LoadDecoy";
    public const double MobileRadius=12.0; public const double DeployedRadius=24.0;
    public const double MobileFireRate=1.2;
    public const double DeployedFireRate=1.35;
    public const double DeployedRepairFractionPerSecond=0.005;
    public const double DeploySeconds=2.0; public const double MaxPool=1000.0; public const double ShotCost=2.0;
    public const double DepotRadius=40.0; public const double DepotRefillPerSecond=25.0; public const double IdleRefillPerSecond=3.0; public const double IdleDelaySeconds=10.0;
    public const double BlastBaseDamage=120.0; public const double BlastPoolDamage=380.0; public const double BlastBaseRadius=14.0; public const double BlastPoolRadius=10.0;
    public const double BlastEdgeFactor=0.25; public const string BlastWarhead="Cannon"; public const string BlastWeapon="SupplyBlast";
    public const int CargoSlots=3; public const double DecoyChargeCost=75.0; public const double DecoyChargeSeconds=6.0;
    public const double UnloadRingRadius=9.0; public const double PackRadius=14.0; public const string DecoyPopWeapon="DecoyPop";
    public const bool DecoysMobile=false; public const bool DecoysFire=false; public const int MaxTrucksPerOwner=4;
    public static bool IsTruck(string id)=>id==TruckId; public static bool IsDecoy(string id)=>id==DecoyId;
    /// <summary>
    /// Blast damage and radius grow linearly with pool fill: a pool of 500 gives fill 0.5, so 120 +
    /// 190 = 310 damage and a radius of 14 + 5 = 19. An empty pool still gives 120 and 14.
    /// </summary>
    public static double BlastDamage(double pool)=>BlastBaseDamage+BlastPoolDamage*Fill(pool);
    public static double BlastRadius(double pool)=>BlastBaseRadius+BlastPoolRadius*Fill(pool);
    /// <summary>
    /// Clamps to 0..1, so pools above MaxPool count as full and a NaN or infinite pool counts as
    /// empty.
    /// </summary>
    public static double Fill(double pool)=>CoreLimits.Finite(pool)?Math.Max(0.0,Math.Min(1.0,pool/MaxPool)):0.0;
    /// <summary>
    /// Gives the health fraction a decoy shows while mimicking, by subtracting damage taken so far
    /// from the mimic's health. With hp 300 of 400 and mimic health 500, 100 taken gives 0.8. A
    /// living decoy never shows less than 0.01, a dead one shows 0, and invalid inputs show full
    /// health.
    /// </summary>
    public static double DisguisedHealthFraction(double hp,double maxHp,double mimicHp)
    { if(!CoreLimits.Finite(hp)||!CoreLimits.Finite(maxHp)||!CoreLimits.Finite(mimicHp)||mimicHp<=0||maxHp<=0)return 1.0; if(hp<=0)return 0.0; double hitsAlreadyTaken=Math.Max(0.0,maxHp-hp); return Math.Max(0.01,Math.Min(1.0,(mimicHp-hitsAlreadyTaken)/mimicHp)); }
}
public sealed class SupplyTruckSnapshot
{ public EntityKey Truck{get;} public long Owner{get;} public SupplyDeployState State{get;} public double TransitionEndsAt{get;} public double Pool{get;} public int Cargo{get;} public double? ChargeEndsAt{get;} public double Radius{get;}
  public SupplyTruckSnapshot(EntityKey truck,long owner,SupplyDeployState state,double transitionEndsAt,double pool,int cargo,double? chargeEndsAt,double radius){Truck=truck;Owner=owner;State=state;TransitionEndsAt=transitionEndsAt;Pool=pool;Cargo=cargo;ChargeEndsAt=chargeEndsAt;Radius=radius;} }
/// <summary>
/// Immutable result of one truck blast: owner, center, radius and damage.
/// </summary>
public readonly struct SupplyBlast { public readonly long Owner; public readonly WorldPosition Center; public readonly double Radius; public readonly double Damage;
  public SupplyBlast(long owner,WorldPosition center,double radius,double damage){Owner=owner;Center=center;Radius=radius;Damage=damage;} }
