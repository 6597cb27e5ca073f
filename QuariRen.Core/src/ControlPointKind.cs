/*
 * Byte-backed kinds of control point on the map.
 */
namespace QuariRen.Core;

public enum ControlPointKind : byte
{
    RadioTower = 0,
    FuelDepot = 1,
    FieldHospital = 2,
}
