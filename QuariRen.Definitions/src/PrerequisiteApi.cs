/*
 * Validates prerequisite building IDs and turns them into read-only lists. Units pass only a list
 * through NormalizeUnit. Buildings may pass a single ID, a list, or both through
 * NormalizeBuilding. Both routes share Normalize and Validate, which require every entry to be a
 * known building ID (or the neutral marker, for buildings only), unique, and at most 16 in number.
 * SingleOrNull turns such a list back into one scalar value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    /// <summary>
    /// Shared prerequisite normalization helpers.
    /// </summary>
    internal static class PrerequisiteApi
    {
        /// <summary>
        /// Building IDs accepted as prerequisites; matching is ordinal, so "barracks" is rejected.
        /// </summary>
        private static readonly string[] BuildingIds =
        {
            "ConstructionYard",
            "PowerPlant",
            "Barracks",
            "Refinery",
            "TiberiumSilo",
            "WarFactory",
            "GuardTower",
            "AntiTankBunker",
            "AATower",
            "Wall",
            "Mine",
            "ServiceDepot",
            "OilDerrick",
            "Airfield",
            "CommunicationsCenter",
            "NuclearSilo",
        };

        /// <summary>
        /// Ordinal set built from BuildingIds for constant-time membership checks in Validate.
        /// </summary>
        private static readonly HashSet<string> BuildingIdSet = new HashSet<string>(BuildingIds, StringComparer.Ordinal);

        /// <summary>
        /// Shared empty result, so null or empty input still yields a non-null list.
        /// </summary>
        private static readonly IReadOnlyList<string> Empty =
            new ReadOnlyCollection<string>(Array.Empty<string>());

        public static IReadOnlyList<string> NormalizeUnit(IReadOnlyList<string> prerequisites, string parameterName)
        {
            return Normalize(prerequisites, null, false, parameterName);
        }

        public static IReadOnlyList<string> NormalizeBuilding(string prerequisite, IReadOnlyList<string> prerequisites, string parameterName)
        {
            return Normalize(prerequisites, prerequisite, true, parameterName);
        }

        /// <summary>
        /// When both forms are given, the list must be exactly the single value: single "Barracks"
        /// with ["Barracks"] passes and returns a copy of the list, while ["Barracks", "Refinery"]
        /// throws.
        /// </summary>
        private static IReadOnlyList<string> Normalize(IReadOnlyList<string> prerequisites, string single, bool allowNeutral, string parameterName)
        {
            if (prerequisites == null)
            {
                if (single == null)
                    return Empty;
                Validate(single, allowNeutral, parameterName);
                return new ReadOnlyCollection<string>(new[] { single });
            }

            if (single != null)
            {
                // A matching single value is not validated here; the loop below validates it as
                // the list's only element.
                if (prerequisites.Count != 1 || !StringComparer.Ordinal.Equals(prerequisites[0], single))
                    throw new ArgumentException("Conflicting prerequisite representations", parameterName);
            }

            // The length limit is checked before any element, so an over-long list fails even if
            // it has bad entries.
            if (prerequisites.Count > 16)
                throw new ArgumentOutOfRangeException(parameterName, "Prerequisites cannot exceed 16 entries");

            // Copies the entries so later changes to the caller's list cannot reach the returned
            // collection.
            var copy = new List<string>(prerequisites.Count);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in prerequisites)
            {
                if (value == null)
                    throw new ArgumentNullException(parameterName, "Prerequisite element cannot be null");
                Validate(value, allowNeutral, parameterName);
                // A repeat under ordinal comparison is rejected rather than silently dropped.
                if (!seen.Add(value))
                    throw new ArgumentException("Duplicate prerequisite: " + value, parameterName);
                copy.Add(value);
            }

            return copy.Count == 0 ? Empty : new ReadOnlyCollection<string>(copy);
        }

        private static void Validate(string id, bool allowNeutral, string parameterName)
        {
            // The neutral marker passes only when allowNeutral is set, which only
            // NormalizeBuilding does.
            if (allowNeutral && id == "__neutral__")
                return;
            if (!BuildingIdSet.Contains(id))
                throw new ArgumentException("Unknown building prerequisite: " + id, parameterName);
        }

        /// <summary>
        /// Returns null both for an empty list and for two or more entries, so null alone does not
        /// tell those cases apart.
        /// </summary>
        public static string SingleOrNull(IReadOnlyList<string> prerequisites)
        {
            if (prerequisites.Count == 0)
                return null;
            if (prerequisites.Count == 1)
                return prerequisites[0];
            return null;
        }
    }
}
