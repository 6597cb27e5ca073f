// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
using System;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        private float _x, _y, _w, _h;

        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _w = width; _h = height; }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { readonly get => _x; set => _x = value; }
        public float y { readonly get => _y; set => _y = value; }
        public float width { readonly get => _w; set => _w = value; }
        public float height { readonly get => _h; set => _h = value; }
        public float xMin { readonly get => _x; set { float xmax = xMax; _x = value; _w = xmax - _x; } }
        public float yMin { readonly get => _y; set { float ymax = yMax; _y = value; _h = ymax - _y; } }
        public float xMax { readonly get => _x + _w; set => _w = value - _x; }
        public float yMax { readonly get => _y + _h; set => _h = value - _y; }
        public Vector2 position { readonly get => new Vector2(_x, _y); set { _x = value.x; _y = value.y; } }
        public Vector2 min { readonly get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 size { readonly get => new Vector2(_w, _h); set { _w = value.x; _h = value.y; } }
        public Vector2 center { readonly get => new Vector2(_x + _w / 2f, _y + _h / 2f); set { _x = value.x - _w / 2f; _y = value.y - _h / 2f; } }

        /// <summary>Inclusive of the min edges, exclusive of the max edges.</summary>
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public static bool operator ==(Rect lhs, Rect rhs) => lhs._x == rhs._x && lhs._y == rhs._y && lhs._w == rhs._w && lhs._h == rhs._h;
        public static bool operator !=(Rect lhs, Rect rhs) => !(lhs == rhs);
        public bool Equals(Rect other) => this == other;
        public override bool Equals(object other) => other is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(_x, _y, _w, _h);
        public override string ToString() => $"(x:{_x:F2}, y:{_y:F2}, width:{_w:F2}, height:{_h:F2})";
    }
}
