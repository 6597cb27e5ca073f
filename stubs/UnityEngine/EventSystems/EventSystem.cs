// Part of the plain Unity engine stand-in (stubs/UnityEngine), written from the game's calls: the UI
// event system. No layout is computed, so a UI raycast finds nothing and the pointer is never over
// the UI; the Player clicks uGUI buttons through their onClick.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        private void OnEnable() => systems.Add(this);
        private void OnDisable() => systems.Remove(this);
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult { }

    public class StandaloneInputModule : UIBehaviour { }
}
