/*
 * Serializable data pairing a cue Id string with clips plus Source and License text.
 */
using UnityEngine;

namespace QuariRen.Presentation
{
    [System.Serializable]
    public sealed class AudioClipSlot
    {
        public string CueId;
        public AudioClip[] Clips;
        public string Source;
        public string License;
    }
}
