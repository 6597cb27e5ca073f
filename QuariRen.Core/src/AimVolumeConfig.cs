/*
 * Static geometry for aiming: it turns unit and building definitions into simple hit volumes, an
 * upright segment with a radius for units and a box for buildings, and provides ray tests against
 * them. Callers build a volume with UnitVolume or BuildingVolume, then measure a shot ray against
 * it with RayToVerticalSegment or RayBox.
 */
using System; using QuariRen.Definitions; namespace QuariRen.Core {
public static class AimVolumeConfig { public const double AimAssistDegrees=1.5,AirToGroundAimAssistDegrees=3,MinRadius=1,AirToGroundMinRadius=4,InfantryRadiusPerFootprint=0.5,VehicleRadiusPerFootprint=0.55,AirRadiusPerFootprint=0.75,AirHalfHeight=1.5;
 /// <summary>
 /// Tangents of the assist cone half-angles, computed once from degrees.
 /// </summary>
 public static readonly double AimAssistTan=Math.Tan(AimAssistDegrees*Math.PI/180),AirToGroundAimAssistTan=Math.Tan(AirToGroundAimAssistDegrees*Math.PI/180);
 /// <summary>
 /// Example: ModelScale 3.6 gives 3.6/3 = 1.2, inside the 1 to 1.25 clamp.
 /// </summary>
 static double ScaleBias(UnitDefinition def) { return def==null||!CoreLimits.Finite(def.ModelScale)?1:Math.Max(1,Math.Min(1.25,def.ModelScale/3)); }
 /// <summary>
 /// A missing, non-finite or non-positive footprint falls back to 2.
 /// </summary>
 public static void UnitVolume(UnitDefinition def,WorldPosition position,double airHeight,out double baseY,out double topY,out double radius){ double fp=def!=null&&CoreLimits.Finite(def.Footprint)&&def.Footprint>0?def.Footprint:2.0;
  // Air units sit at least at airHeight in a box 1.5 above and below that height; for example,
  // footprint 4 gives a radius of max(2.5, 3) = 3.
  if(def!=null&&def.IsAir==true){ double y=Math.Max(position.Y,airHeight);radius=Math.Max(2.5,fp*AirRadiusPerFootprint);baseY=y-AirHalfHeight;topY=y+AirHalfHeight;return;}
  // Example: footprint 4 with bias 1.2 gives radius 2.64 and height 2.16, within the 1.2 to 6
  // clamp.
  if(def!=null&&def.Category==UnitCategory.Vehicle){ double bias=ScaleBias(def);radius=Math.Max(MinRadius,fp*VehicleRadiusPerFootprint*bias);baseY=position.Y;topY=position.Y+Math.Max(1.2,Math.Min(6,fp*0.45*bias));return;}
  // Sniper-armed infantry always get a height of 1; other infantry use footprint*1.1 clamped to
  // 1.6..5.
  bool snap=def!=null&&def.WeaponType==WeaponType.Sniper;radius=Math.Max(MinRadius,fp*InfantryRadiusPerFootprint);baseY=position.Y;topY=position.Y+(snap?1:Math.Max(1.6,Math.Min(5,fp*1.1)));
 }
 /// <summary>
 /// Uses 90% of the half footprint. Example: footprint 3 by 2 on grid 4 gives half-widths 5.4 and
 /// 3.6, and height 3.6 from the smaller side.
 /// </summary>
 public static void BuildingVolume(BuildingDefinition def,WorldPosition position,double gridSize,out double minX,out double maxX,out double minY,out double maxY,out double minZ,out double maxZ){ double hx=def.FootprintX*gridSize*0.5*0.9,hz=def.FootprintZ*gridSize*0.5*0.9,h=Math.Max(2,Math.Min(24,Math.Min(def.FootprintX,def.FootprintZ)*gridSize*0.45));minX=position.X-hx;maxX=position.X+hx;minZ=position.Z-hz;maxZ=position.Z+hz;minY=position.Y;maxY=position.Y+h; }
 /// <summary>
 /// Finds the closest approach from the ray to the segment. It starts from the horizontal
 /// projection, then refines t and the segment fraction f three times. Because of the plain dot
 /// product, along is a distance only for a unit-length direction. Example: origin (0,0,0),
 /// direction (1,0,0), segment at x=5 from y 0 to 2 gives along 5 and miss 0.
 /// </summary>
 public static void RayToVerticalSegment(WorldPosition o,double ux,double uy,double uz,double x,double y0,double y1,double z,out double along,out double miss){ double span=Math.Max(1e-06,y1-y0),px=o.X-x,pz=o.Z-z,a=ux*ux+uz*uz,t=a>1e-09?-(ux*px+uz*pz)/a:0; if(t<0)t=0;double f=Math.Max(0,Math.Min(1,(o.Y+t*uy-y0)/span)); for(int n=0;n<3;n++){double yy=y0+f*span;t=Math.Max(0,ux*(x-o.X)+uy*(yy-o.Y)+uz*(z-o.Z));f=Math.Max(0,Math.Min(1,(o.Y+t*uy-y0)/span));} double qx=o.X+t*ux,qy=o.Y+t*uy,qz=o.Z+t*uz,ay=y0+f*span,dx=qx-x,dy=qy-ay,dz=qz-z;along=t;miss=Math.Sqrt(dx*dx+dy*dy+dz*dz); }
 /// <summary>
 /// Slab test: low starts at 0, so an origin inside the box reports along 0.
 /// </summary>
 public static bool RayBox(WorldPosition o,double ux,double uy,double uz,double minX,double maxX,double minY,double maxY,double minZ,double maxZ,out double along){ double low=0,high=double.MaxValue;along=0;return Slab(o.X,ux,minX,maxX,ref low,ref high)&&Slab(o.Y,uy,minY,maxY,ref low,ref high)&&Slab(o.Z,uz,minZ,maxZ,ref low,ref high)&&(along=low)>=0; }
 /// <summary>
 /// A near-zero direction component cannot cross this slab, so the start must already lie between
 /// min and max.
 /// </summary>
 static bool Slab(double start,double dir,double min,double max,ref double low,ref double high){ if(Math.Abs(dir)<1e-12){return start>=min&&start<=max;}double a=(min-start)/dir,b=(max-start)/dir;if(a>b){double s=a;a=b;b=s;}low=Math.Max(low,a);high=Math.Min(high,b);return low<=high; }
}
}
