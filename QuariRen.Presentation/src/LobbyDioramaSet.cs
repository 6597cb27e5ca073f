/*
 * A ScriptableObject asset listing the prefabs LobbyDiorama lays out in its four groups, fetched
 * from the Resources asset named by ResourcePath.
 */
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// The prefabs shown in the lobby background diorama, loaded from Resources.
    /// </summary>
    [CreateAssetMenu(menuName = "QuariRen/Lobby Diorama Set", fileName = "LobbyDioramaSet")]
    public sealed class LobbyDioramaSet : ScriptableObject
    {
        public const string ResourcePath = "LobbyDioramaSet";

        public static LobbyDioramaSet Load()
        {
            // Resources.Load returns null when no such asset exists in a Resources folder;
            // LobbyDiorama then builds without models.
            return Resources.Load<LobbyDioramaSet>(ResourcePath);
        }

        /// <summary>
        /// The arrays default to empty, so an asset with no entries gives zero-length loops in
        /// Build.
        /// </summary>
        [Tooltip("Back row, centre first (e.g. Construction Yard, Barracks, War Factory).")]
        public GameObject[] buildings = new GameObject[0];

        [Tooltip("Ground vehicles parked in front of the base.")]
        public GameObject[] vehicles = new GameObject[0];

        [Tooltip("Aircraft hovering above the base; children named *Rotor* spin.")]
        public GameObject[] aircraft = new GameObject[0];

        [Tooltip("Small animated extras (e.g. AttackDog) placed beside the vehicles.")]
        public GameObject[] extras = new GameObject[0];
    }
}
