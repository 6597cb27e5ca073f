/*
 * Holds the fixed set of locale rows, English and Romanian, and resolves text keys through them.
 * The two rows are created first. They are then indexed by id in an ordinal dictionary and also
 * kept in a fixed-order list, so lookups and enumeration share the same instances. GetText
 * resolves a key by trying the requested locale, then English, then returning the key itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    public static class LocaleDefinitions
    {
        public const string SchemaFamily     = "quariren.gameplay-data";
        public const int    SchemaVersion    = 1;
        public const int    ProtocolVersion  = 1;
        public const string RulesVersion     = "1.1.0";

        /// <summary>
        /// Static initializers run in textual order, so these two rows must stay declared above
        /// RegistryInstance and AllInstance, which would otherwise capture null.
        /// </summary>
        private static readonly LocaleDefinition EnInstance = new LocaleDefinition(
            id: "en",
            contentRevision: 3L,
            previousContentRevision: 2L,
            sourceHashes: LocaleLiteralTables.EnSourceHashes,
            strings: LocaleLiteralTables.EnStrings);
        private static readonly LocaleDefinition RoInstance = new LocaleDefinition(
            id: "ro",
            contentRevision: 3L,
            previousContentRevision: 2L,
            sourceHashes: LocaleLiteralTables.RoSourceHashes,
            strings: LocaleLiteralTables.RoStrings);

        /// <summary>
        /// Ordinal comparison makes ids case-sensitive: "en" resolves, "EN" does not.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, LocaleDefinition> RegistryInstance =
            new ReadOnlyDictionary<string, LocaleDefinition>(new Dictionary<string, LocaleDefinition>(StringComparer.Ordinal) {
                ["en"] = EnInstance,
                ["ro"] = RoInstance
            });

        private static readonly ReadOnlyCollection<LocaleDefinition> AllInstance = new ReadOnlyCollection<LocaleDefinition>(
            new LocaleDefinition[] { EnInstance, RoInstance });

        public static LocaleDefinition En => EnInstance;
        public static LocaleDefinition Ro => RoInstance;

        public static IReadOnlyDictionary<string, LocaleDefinition> Registry => RegistryInstance;
        public static IReadOnlyList<LocaleDefinition> All => AllInstance;

        public static bool TryGet(string id, out LocaleDefinition definition)
        {
            // Dictionary lookups throw on a null key, so null is answered here as "not found"
            // instead.
            if (id is null)
            {
                definition = null;
                return false;
            }
            return RegistryInstance.TryGetValue(id, out definition);
        }

        public static LocaleDefinition Get(string id)
        {
            if (id is null) { throw new ArgumentNullException(nameof(id)); }
            if (!RegistryInstance.TryGetValue(id, out LocaleDefinition definition))
            {
                throw new KeyNotFoundException("unknown locale id: " + id);
            }
            return definition;
        }

        /// <summary>
        /// Fallback trace: GetText("ro", k) returns the Romanian text if it is present and
        /// non-null, else the English text, else k itself. An unknown or null locale starts at
        /// English, so GetText("fr", k) behaves like GetText("en", k). Only a null key throws.
        /// </summary>
        public static string GetText(string locale, string key)
        {
            if (key is null) { throw new ArgumentNullException(nameof(key)); }
            LocaleDefinition source = EnInstance;
            string text;
            if (locale != null && RegistryInstance.TryGetValue(locale, out LocaleDefinition specific))
            {
                source = specific;
            }
            // A key that is present but maps to null text counts as missing and falls through to
            // the next step.
            if (source.TryGet(key, out text) && text != null)
            {
                return text;
            }
            if (EnInstance.TryGet(key, out text) && text != null)
            {
                return text;
            }
            return key;
        }
    }
}
