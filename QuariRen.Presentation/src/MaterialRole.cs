/*
 * Declares six material roles, from VehicleHull through ClothInfantry, with explicit values 0 to
 * 5.
 */
using QuariRen.Core;
using UnityEngine;
using Color = UnityEngine.Color;
using Shader = UnityEngine.Shader;
using Material = UnityEngine.Material;

namespace QuariRen.Presentation
{
    public enum MaterialRole
    {
        VehicleHull = 0,
        WeaponBarrel = 1,
        Glass = 2,
        BuildingConcrete = 3,
        MetalRoof = 4,
        ClothInfantry = 5
    }
}
