/*
 * Defines immutable, validated value types for match-world geometry (a team base site and an
 * obstacle), plus the string check applied to obstacle names. Each constructor throws on any
 * out-of-range argument, so constructed values meet the documented invariants. Default instances
 * are told apart through IsInitialized. Equality compares every stored field, and hash codes
 * combine fields with XOR.
 */
using System;

namespace QuariRen.Core
{
    internal static class StringValidation
    {
        // Centralized bounded string validation with explicit control handling
        public static bool IsValidBoundedString(string s, int maxLength, bool allowEmpty = false)
        {
            if (s == null) return false;
            if (!allowEmpty && s.Length == 0) return false;
            // Length is counted in UTF-16 code units, so a surrogate pair uses two units of
            // maxLength.
            if (s.Length > maxLength) return false;

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Hard-reject all control characters (Unicode Cc category), with no exceptions.
                // DEL and C1 controls are rejected by char.IsControl().
                if (char.IsControl(c))
                {
                    return false;
                }

                // Reject unpaired surrogates.
                if (char.IsHighSurrogate(c))
                {
                    // A high surrogate must be followed by a low one, and the pair is consumed
                    // together. A high surrogate as the last character fails.
                    if (i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1]))
                    {
                        return false;
                    }
                    i++;
                }
                else if (char.IsLowSurrogate(c))
                {
                    // A low surrogate reached here had no high surrogate before it.
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Represents a team's base site location in the match world.
    /// Invariant: TeamId in [1, 64], Position finite with non-negative coordinates, ApronSize finite and non-negative.
    /// </summary>
    public readonly struct BaseSite : IEquatable<BaseSite>
    {
        public int TeamId { get; }
        public WorldPosition Position { get; }
        public double ApronSize { get; }

        /// <summary>
        /// A default BaseSite has TeamId 0, which the constructor never allows, so this separates a
        /// built site from default(BaseSite).
        /// </summary>
        public bool IsInitialized => TeamId > 0;

        public BaseSite(int teamId, WorldPosition position, double apronSize)
        {
            if (teamId <= 0 || teamId > 64)
                throw new ArgumentOutOfRangeException(nameof(teamId), "TeamId out of range.");
            if (!position.IsFinite)
                throw new ArgumentException("Position must be finite.", nameof(position));
            // Explicit non-negative bounded coordinates
            if (position.X < 0.0 || position.Z < 0.0 || position.Y < 0.0 ||
                position.X > 1e6 ||
                position.Z > 1e6 ||
                position.Y > 1e6)
                throw new ArgumentOutOfRangeException(nameof(position), "Position coordinates out of bounds.");
            // The range comparisons alone would let NaN through, since every comparison with NaN
            // is false.
            if (!CoreLimits.Finite(apronSize) || apronSize < 0.0 || apronSize > 1e6)
                throw new ArgumentOutOfRangeException(nameof(apronSize), "ApronSize out of range.");

            TeamId = teamId;
            Position = position;
            ApronSize = apronSize;
        }

        public bool Equals(BaseSite other)
        {
            return TeamId == other.TeamId && Position.Equals(other.Position) && ApronSize.Equals(other.ApronSize);
        }

        public override bool Equals(object obj)
        {
            return obj is BaseSite other && Equals(other);
        }

        public override int GetHashCode()
        {
            // XORs fields that Equals also compares, so equal sites always hash alike.
            return TeamId ^ Position.GetHashCode() ^ ApronSize.GetHashCode();
        }
    }

    /// <summary>
    /// Represents obstacle geometry in the match world.
    /// Invariants: Kind valid enum, Name non-null and bounded per StringValidation policy,
    /// all dimensions finite and within world bounds, SizeX/SizeZ positive,
    /// Height non-negative, ClearancePadding non-negative.
    /// </summary>
    public readonly struct ObstacleGeometry : IEquatable<ObstacleGeometry>
    {
        public ObstacleKind Kind { get; }
        public string Name { get; }
        public double CenterX { get; }
        public double CenterZ { get; }
        public double SizeX { get; }
        public double SizeZ { get; }
        public double Height { get; }
        public double ClearancePadding { get; }
        public bool BlocksNavigation { get; }

        /// <summary>
        /// The constructor requires SizeX above zero, so a default instance with SizeX 0 is never
        /// reported as initialized.
        /// </summary>
        public bool IsInitialized => Kind >= ObstacleKind.Rock && Kind <= ObstacleKind.Custom && SizeX > 0.0;

        public ObstacleGeometry(
            ObstacleKind kind,
            string name,
            double centerX,
            double centerZ,
            double sizeX,
            double sizeZ,
            double height,
            double clearancePadding,
            bool blocksNavigation = true)
        {
            // Validate kind before any other access or side effect
            if (kind < ObstacleKind.Rock || kind > ObstacleKind.Custom)
                throw new ArgumentException("Invalid obstacle kind.", nameof(kind));

            // Validate name using centralized bounded string policy (128-char cap, allow empty, no control characters or unpaired surrogates)
            string sanitizedName = name ?? string.Empty;
            // A null name has already become an empty string, which allowEmpty accepts.
            if (!StringValidation.IsValidBoundedString(sanitizedName, 128, allowEmpty: true))
                throw new ArgumentException("Name exceeds length cap or contains control characters.", nameof(name));

            // Validate all finiteness before limit checks
            if (!CoreLimits.Finite(centerX) || !CoreLimits.Finite(centerZ) || !CoreLimits.Finite(sizeX) || !CoreLimits.Finite(sizeZ) || !CoreLimits.Finite(height) || !CoreLimits.Finite(clearancePadding))
                throw new ArgumentException("Obstacle dimensions must be finite values.");

            // Enforce positive size, explicit bounding, and center bounds for obstacles
            if (sizeX <= 0.0 || sizeZ <= 0.0 || sizeX > 1e6 || sizeZ > 1e6)
                throw new ArgumentOutOfRangeException(nameof(sizeX), "Size must be positive within world dimensions.");
            // Height may be zero, unlike the two sizes, which must be positive.
            if (height < 0.0 || height > 1e6)
                throw new ArgumentOutOfRangeException(nameof(height), "Height out of bounds.");
            if (clearancePadding < 0.0 || clearancePadding > 1e6)
                throw new ArgumentOutOfRangeException(nameof(clearancePadding), "ClearancePadding out of bounds.");
            // Centers may be negative within ±1e6, unlike BaseSite coordinates, which must be at
            // least zero.
            if (centerX < -1e6 || centerX > 1e6 ||
                centerZ < -1e6 || centerZ > 1e6)
                throw new ArgumentOutOfRangeException(nameof(centerX), "Obstacle center outside valid range.");

            Kind = kind;
            Name = sanitizedName;
            CenterX = centerX;
            CenterZ = centerZ;
            SizeX = sizeX;
            SizeZ = sizeZ;
            Height = height;
            ClearancePadding = clearancePadding;
            BlocksNavigation = blocksNavigation;
        }

        public bool Equals(ObstacleGeometry other)
        {
            return Kind == other.Kind &&
                   string.Equals(Name, other.Name, StringComparison.Ordinal) &&
                   CenterX.Equals(other.CenterX) &&
                   CenterZ.Equals(other.CenterZ) &&
                   SizeX.Equals(other.SizeX) &&
                   SizeZ.Equals(other.SizeZ) &&
                   Height.Equals(other.Height) &&
                   ClearancePadding.Equals(other.ClearancePadding) &&
                   BlocksNavigation == other.BlocksNavigation;
        }

        public override bool Equals(object obj)
        {
            return obj is ObstacleGeometry other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Hashes only kind, name and center, so obstacles differing in size or height may
            // collide yet still compare unequal. Name is null only in default(ObstacleGeometry),
            // hence the null branch.
            return (int)Kind ^ (Name != null ? StringComparer.Ordinal.GetHashCode(Name) : 0) ^ CenterX.GetHashCode() ^ CenterZ.GetHashCode();
        }
    }
}
