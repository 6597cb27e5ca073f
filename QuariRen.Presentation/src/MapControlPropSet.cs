using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Scenery prefabs for map control points: radio tower, fuel supply, medical tent, bridge
    /// pieces (intact and damaged) and rubble. Loaded once from Resources and cached.
    /// </summary>
    [CreateAssetMenu(menuName = "QuariRen/Map Control Props", fileName = "CCMapControlProps")]
    public sealed class MapControlPropSet : ScriptableObject
    {
        public const string ResourcePath = "CCMapControlProps";

        // Project location of the asset.
        public const string AssetPath = "Assets/CC/Resources/CCMapControlProps.asset";

        public GameObject RadioTower;
        public GameObject FuelBladder;
        public GameObject FuelBarrels;
        public GameObject MedicalTent;
        public GameObject BridgeMiddle;
        public GameObject BridgeRamp;
        public GameObject BridgeDamagedMiddle;
        public GameObject BridgeDamagedRamp;
        public GameObject Rubble;

        /// <summary>
        /// The result is cached even when it is null, so a missing asset is looked up only once.
        /// </summary>
        public static MapControlPropSet Load()
        {
            if (!loaded)
            {
                loaded = true;
                cached = Resources.Load<MapControlPropSet>(ResourcePath);
            }
            return cached;
        }

        private static MapControlPropSet cached;
        private static bool loaded;
    }
}
