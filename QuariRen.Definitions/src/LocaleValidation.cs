/*
 * Checks locale revision numbers and copies caller-supplied source-hash and string dictionaries,
 * rejecting them unless they exactly match the pinned tables in LocaleLiteralTables for the locale
 * id. Both copy methods first reject null and duplicate entries, then compare the copy ordinally
 * against the expected table, and return a read-only wrapper over that private copy. String values
 * are also screened for control characters before the comparison, so such errors are reported
 * first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    static class LocaleValidation
    {
        internal const string EnId = "en";
        internal const string RoId = "ro";
        /// <summary>
        /// Inclusive upper bound for both revisions, equal to 2^53 − 1.
        /// </summary>
        const long MaxRevision = 9007199254740991;
        /// <summary>
        /// Only values under these keys may contain a line feed; matching is ordinal, so case must
        /// match exactly.
        /// </summary>
        static readonly HashSet<string> LfKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "derrickNeutral", "modeSandbox", "modeBlitz", "hub_pvp_global_tile",
        };

        internal static void ValidateRevision(long contentRevision, long? previousContentRevision)
        {
            // Valid range is 1 to MaxRevision inclusive; 0 and negatives throw.
            if (contentRevision < 1 || contentRevision > MaxRevision)
                throw new ArgumentOutOfRangeException(nameof(contentRevision), "contentRevision out of range");
            // A null previous revision skips the check; otherwise it must lie in the same range
            // and be strictly lower, so content 5 with previous 5 throws.
            if (previousContentRevision != null)
            {
                long prev = (long)previousContentRevision;
                if (prev < 1 || prev > MaxRevision || prev >= contentRevision)
                    throw new ArgumentOutOfRangeException(nameof(previousContentRevision), "previousContentRevision out of range");
            }
        }

        internal static ReadOnlyDictionary<string, string> CopyAndValidateSourceHashes(
            string id,
            IReadOnlyDictionary<string, string> sourceHashes,
            string paramName)
        {
            if (sourceHashes == null) throw new ArgumentNullException(paramName);
            var copy = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> kv in sourceHashes)
            {
                if (kv.Key == null || kv.Value == null) throw new ArgumentException("null source hash entry", paramName);
                if (copy.ContainsKey(kv.Key)) throw new ArgumentException("duplicate source hash key: " + kv.Key, paramName);
                copy.Add(kv.Key, kv.Value);
            }
            // Any id other than EnId is compared against the Ro tables.
            IReadOnlyDictionary<string, string> expected = ExpectedSourceHashes(id);
            if (!OrdinalEquals(copy, expected))
                throw new ArgumentException("source hashes do not match pinned source for locale " + id, paramName);
            // Wrapping the private copy means later changes to the caller's dictionary cannot
            // alter the result.
            return new ReadOnlyDictionary<string, string>(copy);
        }

        internal static ReadOnlyDictionary<string, string> CopyAndValidateStrings(
            string id,
            IReadOnlyDictionary<string, string> strings,
            string paramName)
        {
            if (strings == null) throw new ArgumentNullException(paramName);
            var copy = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> kv in strings)
            {
                if (kv.Key == null || kv.Value == null) throw new ArgumentException("null string entry", paramName);
                if (copy.ContainsKey(kv.Key)) throw new ArgumentException("duplicate string key: " + kv.Key, paramName);
                // Runs before Add so a bad value is rejected even if the pinned table would also
                // mismatch.
                ValidateControls(kv.Key, kv.Value, paramName);
                copy.Add(kv.Key, kv.Value);
            }
            IReadOnlyDictionary<string, string> expected = ExpectedStrings(id);
            if (!OrdinalEquals(copy, expected))
                throw new ArgumentException("strings do not match pinned literals for locale " + id, paramName);
            return new ReadOnlyDictionary<string, string>(copy);
        }

        static void ValidateControls(string key, string value, string paramName)
        {
            bool isLfKey = LfKeys.Contains(key);
            for (int i = 0; i < value.Length; i++)
            {
                int c = value[i];
                // A line feed passes only under an LfKeys key; a carriage return (13) is still
                // rejected there.
                if (c == '\n')
                {
                    if (!isLfKey) throw new ArgumentException("unexpected line feed in key: " + key, paramName);
                }
                else if (c < 32 || c == 127 || (c >= 128 && c <= 159))
                {
                    throw new ArgumentException("control character in key: " + key, paramName);
                }
            }
        }

        static IReadOnlyDictionary<string, string> ExpectedStrings(string id)
        {
            return id == EnId ? LocaleLiteralTables.EnStrings : LocaleLiteralTables.RoStrings;
        }

        static IReadOnlyDictionary<string, string> ExpectedSourceHashes(string id)
        {
            return id == EnId ? LocaleLiteralTables.EnSourceHashes : LocaleLiteralTables.RoSourceHashes;
        }

        static bool OrdinalEquals(Dictionary<string, string> left, IReadOnlyDictionary<string, string> right)
        {
            // With equal counts and distinct left keys, finding every left entry in right leaves
            // no unmatched right entry, assuming right looks keys up ordinally.
            if (left.Count != right.Count) return false;
            foreach (KeyValuePair<string, string> kv in left)
            {
                string other;
                if (!right.TryGetValue(kv.Key, out other)) return false;
                // Values compare ordinally, so "é" as one char and as e plus a combining accent
                // differ.
                if (!string.Equals(kv.Value, other, StringComparison.Ordinal)) return false;
            }
            return true;
        }
    }
}
