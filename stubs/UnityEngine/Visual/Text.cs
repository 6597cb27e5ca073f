// Part of the plain Unity stand-in, written from the game's calls: no glyph is drawn; fonts are blank
// and a text mesh holds its text and settings.
namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextAlignment { Center = 1 }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7 }

    public sealed class Font : Object
    {
        public Material material { get; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
