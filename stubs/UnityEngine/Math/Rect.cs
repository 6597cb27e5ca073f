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

        /// <summary>
        /// These properties are read-only in this stub, while Unity's Rect lets x, y, width,
        /// height, position, size, center and the min and max edges be set.
        /// </summary>
        public readonly float x => _x;
        public readonly float y => _y;
        public readonly float width => _w;
        public readonly float height => _h;
        public readonly float xMin => _x;
        public readonly float yMin => _y;
        public readonly float xMax => _x + _w;
        public readonly float yMax => _y + _h;
        public readonly Vector2 position => new Vector2(_x, _y);
        public readonly Vector2 min => new Vector2(_x, _y);
        public readonly Vector2 size => new Vector2(_w, _h);
        public readonly Vector2 center => new Vector2(_x + _w / 2f, _y + _h / 2f);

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
