/*
 * Holds one locale's string table, accepting only the ids "en" and "ro". The constructor passes
 * the revision pair, source hashes and strings through LocaleValidation before storing them.
 * TryGet then looks keys up in the stored table.
 */
namespace QuariRen.Definitions
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public sealed class LocaleDefinition
    {
        readonly ReadOnlyDictionary<string, string> _sourceHashes;
        readonly ReadOnlyDictionary<string, string> _strings;
        readonly long? _previousContentRevision;

        public string Id { get; }

        /// <summary>
        /// Kind returns the same value as Id, so it is always "en" or "ro".
        /// </summary>
        public string Kind { get { return Id; } }

        public long ContentRevision { get; }

        public long? PreviousContentRevision { get { return _previousContentRevision; } }

        public IReadOnlyDictionary<string, string> SourceHashes { get { return _sourceHashes; } }

        public IReadOnlyDictionary<string, string> Strings { get { return _strings; } }

        public LocaleDefinition(
            string id,
            long contentRevision,
            long? previousContentRevision,
            IReadOnlyDictionary<string, string> sourceHashes,
            IReadOnlyDictionary<string, string> strings)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            // The comparison is exact and case-sensitive, so "EN" or "Ro" is rejected.
            if (id != "en" && id != "ro")
            {
                throw new ArgumentException("Unknown locale id: " + id, nameof(id));
            }

            // The revision pair is validated before the dictionaries are processed, so a bad
            // revision fails first.
            LocaleValidation.ValidateRevision(contentRevision, previousContentRevision);
            Id = id;
            ContentRevision = contentRevision;
            _previousContentRevision = previousContentRevision;
            // The object keeps the dictionaries LocaleValidation returns, not the caller's
            // arguments.
            _sourceHashes = LocaleValidation.CopyAndValidateSourceHashes(id, sourceHashes, nameof(sourceHashes));
            _strings = LocaleValidation.CopyAndValidateStrings(id, strings, nameof(strings));
        }

        public bool TryGet(string key, out string value)
        {
            // A null key returns false with a null value instead of reaching TryGetValue, which
            // throws on a null key for a Dictionary-backed table.
            if (key == null)
            {
                value = null;
                return false;
            }

            return _strings.TryGetValue(key, out value);
        }
    }
}
