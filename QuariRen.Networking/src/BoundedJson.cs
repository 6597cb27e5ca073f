/*
 * Parses a UTF-8 byte array into a tree of Value nodes under fixed limits, and lets callers read
 * that tree with typed, range-checked accessors. Parse decodes the bytes strictly, then a Parser
 * walks the text with one shared offset, and Read recurses into objects and arrays while counting
 * depth and total nodes. Every grammar or limit failure throws FormatException, so callers can
 * treat malformed input and oversized input the same way. Callers then use At, Closed or
 * ClosedOptional to check an object's key set, and Text, Integer or Number to pull bounded
 * scalars.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QuariRen.Core;

namespace QuariRen.Networking;

internal static class BoundedJson
{
    /// <summary>
    /// No byte-order mark is emitted, and invalid byte sequences throw instead of being replaced
    /// with U+FFFD.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Null, empty and over-limit arrays are all rejected before decoding, so the 1 MiB default is
    /// measured in raw bytes and not in decoded characters.
    /// </summary>
    internal static Value Parse(byte[] bytes, int maxBytes = 1048576)
    {
        if (bytes == null || bytes.Length == 0 || bytes.Length > maxBytes)
        {
            throw new FormatException();
        }
        Parser parser = new Parser(Utf8.GetString(bytes));
        Value result = parser.Read(0);
        // Trailing whitespace is allowed, but anything else after the first value fails the Done
        // check, so "{} x" throws.
        parser.Space();
        if (!parser.Done)
        {
            throw new FormatException();
        }
        return result;
    }

    /// <summary>
    /// Data holds a Dictionary for objects, a List for arrays, a string, a bool, a JsonNumber, or
    /// null for the JSON literal null.
    /// </summary>
    internal sealed class Value
    {
        internal object Data;

        internal Value(object data)
        {
            Data = data;
        }

        internal bool IsNull => Data == null;

        /// <summary>
        /// A missing key and a non-object node both throw, so callers need no separate null or type
        /// checks.
        /// </summary>
        internal Value At(string key)
        {
            Dictionary<string, Value> map = Data as Dictionary<string, Value>;
            Value found;
            if (map == null || !map.TryGetValue(key, out found))
            {
                throw new FormatException();
            }
            return found;
        }

        /// <summary>
        /// Requires exactly the listed keys. For example, an object {a,b} passes Closed("a","b")
        /// but fails Closed("a"), because its count of 2 differs from 1.
        /// </summary>
        internal void Closed(params string[] keys)
        {
            Dictionary<string, Value> map = Data as Dictionary<string, Value>;
            if (map == null || map.Count != keys.Length)
            {
                throw new FormatException();
            }
            foreach (string key in keys)
            {
                if (!map.ContainsKey(key))
                {
                    throw new FormatException();
                }
            }
        }

        internal bool Has(string key)
        {
            Dictionary<string, Value> map = Data as Dictionary<string, Value>;
            return map != null && map.ContainsKey(key);
        }

        /// <summary>
        /// Required keys must all be present, and any other key must come from the optional list.
        /// For example, {id,name,note} with keys {id,name} and optional {note,tag} gives present=1,
        /// and 2+1 matches the count of 3. An extra key "x" would make the count 4 and throw.
        /// </summary>
        internal void ClosedOptional(string[] optional, params string[] keys)
        {
            Dictionary<string, Value> map = Data as Dictionary<string, Value>;
            if (map == null)
            {
                throw new FormatException();
            }
            int present = 0;
            foreach (string key in keys)
            {
                if (!map.ContainsKey(key))
                {
                    throw new FormatException();
                }
            }
            foreach (string key in optional)
            {
                if (map.ContainsKey(key))
                {
                    present++;
                }
            }
            if (map.Count != keys.Length + present)
            {
                throw new FormatException();
            }
        }

        /// <summary>
        /// Only checks the item count. Each element still has to be read through its own accessor.
        /// </summary>
        internal List<Value> Array(int max)
        {
            List<Value> items = Data as List<Value>;
            if (items == null || items.Count > max)
            {
                throw new FormatException();
            }
            return items;
        }

        /// <summary>
        /// The limit counts UTF-16 code units, so a surrogate pair counts as 2.
        /// </summary>
        internal string Text(int max = 128)
        {
            string text = Data as string;
            if (text == null || text.Length > max)
            {
                throw new FormatException();
            }
            return text;
        }

        /// <summary>
        /// The JSON literal null maps to a C# null. Any other non-string value still throws through
        /// Text.
        /// </summary>
        internal string NullableText(int max)
        {
            if (!IsNull)
            {
                return Text(max);
            }
            return null;
        }

        /// <summary>
        /// Passing the expected length as the limit rejects longer strings before the ordinal
        /// comparison.
        /// </summary>
        internal void Is(string expected)
        {
            if (Text(expected.Length) != expected)
            {
                throw new FormatException();
            }
        }

        internal bool Boolean()
        {
            if (Data is bool flag)
            {
                return flag;
            }
            throw new FormatException();
        }

        internal void Is(bool expected)
        {
            if (Boolean() != expected)
            {
                throw new FormatException();
            }
        }

        internal double Number(double min, double max)
        {
            JsonNumber number = Data as JsonNumber;
            if (number == null || number.Value < min || number.Value > max)
            {
                throw new FormatException();
            }
            return number.Value;
        }

        /// <summary>
        /// Parses the original token and not the double, so only plain integer tokens pass. "1.0"
        /// and "1e2" throw, while "-0" gives 0. An out-of-range token such as "9223372036854775808"
        /// makes TryParse fail, so it throws before the min/max check.
        /// </summary>
        internal long Integer(long min, long max)
        {
            JsonNumber number = Data as JsonNumber;
            long result;
            if (number == null || !long.TryParse(number.Raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result) || result < min || result > max)
            {
                throw new FormatException();
            }
            return result;
        }
    }

    /// <summary>
    /// Raw keeps the exact token text so that Integer can parse it without the precision loss of
    /// going through a double.
    /// </summary>
    private sealed class JsonNumber
    {
        internal string Raw;
        internal double Value;
    }

    /// <summary>
    /// offset indexes the decoded string and only moves forward. nodes counts every Read call
    /// across the whole document, not per branch.
    /// </summary>
    private sealed class Parser
    {
        private readonly string text;
        private int offset;
        private int nodes;

        internal Parser(string value)
        {
            text = value;
        }

        internal bool Done => offset == text.Length;

        internal void Space()
        {
            while (!Done && (text[offset] == ' ' || text[offset] == '\r' || text[offset] == '\n' || text[offset] == '\t'))
            {
                offset++;
            }
        }

        /// <summary>
        /// Reaching the end inside a value here turns truncated input such as "[1," into a
        /// FormatException instead of an index error.
        /// </summary>
        private char Take()
        {
            if (Done)
            {
                throw new FormatException();
            }
            return text[offset++];
        }

        /// <summary>
        /// The top level is depth 0, so nesting deeper than 25 levels, or more than 180000 values
        /// in total, throws before any work is done.
        /// </summary>
        internal Value Read(int depth)
        {
            if (depth > 24 || ++nodes > 180000)
            {
                throw new FormatException();
            }
            Space();
            if (Done)
            {
                throw new FormatException();
            }
            char current = text[offset];
            if (current == '{')
            {
                offset++;
                Space();
                Dictionary<string, Value> map = new Dictionary<string, Value>(StringComparer.Ordinal);
                // Only an immediate '}' means an empty object. After a comma a key is required, so
                // a trailing comma as in {"a":1,} fails the quote check.
                if (!Done && text[offset] == '}')
                {
                    offset++;
                    return new Value(map);
                }
                do
                {
                    Space();
                    if (Take() != '"')
                    {
                        throw new FormatException();
                    }
                    string key = String();
                    // Keys are limited to 128 characters and 64 per object, and duplicates are
                    // rejected under ordinal comparison.
                    if (key.Length > 128 || map.Count >= 64 || map.ContainsKey(key))
                    {
                        throw new FormatException();
                    }
                    Space();
                    if (Take() != ':')
                    {
                        throw new FormatException();
                    }
                    map.Add(key, Read(depth + 1));
                    Space();
                    current = Take();
                    if (current == '}')
                    {
                        return new Value(map);
                    }
                }
                while (current == ',');
                throw new FormatException();
            }
            if (current == '[')
            {
                offset++;
                Space();
                List<Value> items = new List<Value>();
                if (!Done && text[offset] == ']')
                {
                    offset++;
                    return new Value(items);
                }
                do
                {
                    // The check runs before each add, so at most 16384 items are accepted. A
                    // trailing comma in "[1,]" sends ']' to the number path, where it fails the
                    // digit check.
                    if (items.Count >= 16384)
                    {
                        throw new FormatException();
                    }
                    items.Add(Read(depth + 1));
                    Space();
                    current = Take();
                    if (current == ']')
                    {
                        return new Value(items);
                    }
                }
                while (current == ',');
                throw new FormatException();
            }
            if (current == '"')
            {
                offset++;
                return new Value(String());
            }
            if (current == 't')
            {
                Literal("true");
                return new Value(true);
            }
            if (current == 'f')
            {
                Literal("false");
                return new Value(false);
            }
            if (current == 'n')
            {
                Literal("null");
                return new Value(null);
            }
            // The token is scanned with the JSON number grammar: an optional minus, then a single
            // 0 or a nonzero digit run, then an optional fraction and exponent, each needing at
            // least one digit. A leading '+', "01" followed by more digits, "1." and "1e" are all
            // rejected or left as trailing input.
            int start = offset;
            if (current == '-')
            {
                offset++;
            }
            if (Done)
            {
                throw new FormatException();
            }
            if (text[offset] == '0')
            {
                offset++;
            }
            else
            {
                if (text[offset] < '1' || text[offset] > '9')
                {
                    throw new FormatException();
                }
                Digits();
            }
            if (!Done && text[offset] == '.')
            {
                offset++;
                int fractionStart = offset;
                Digits();
                if (offset == fractionStart)
                {
                    throw new FormatException();
                }
            }
            if (!Done && (text[offset] == 'e' || text[offset] == 'E'))
            {
                offset++;
                if (!Done && (text[offset] == '+' || text[offset] == '-'))
                {
                    offset++;
                }
                int exponentStart = offset;
                Digits();
                if (offset == exponentStart)
                {
                    throw new FormatException();
                }
            }
            string raw = text.Substring(start, offset - start);
            double number;
            // Tokens longer than 64 characters, and values that CoreLimits.Finite refuses, throw
            // even though the token matched the grammar.
            if (raw.Length > 64 || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || !CoreLimits.Finite(number))
            {
                throw new FormatException();
            }
            return new Value(new JsonNumber { Raw = raw, Value = number });
        }

        private void Digits()
        {
            while (!Done && text[offset] >= '0' && text[offset] <= '9')
            {
                offset++;
            }
        }

        /// <summary>
        /// Input such as "tru" runs off the end inside Take. Input such as "truex" matches "true",
        /// and the caller then meets 'x' and throws.
        /// </summary>
        private void Literal(string value)
        {
            foreach (char expected in value)
            {
                if (Take() != expected)
                {
                    throw new FormatException();
                }
            }
        }

        /// <summary>
        /// Called after the opening quote has been consumed, and reads up to and including the
        /// closing quote.
        /// </summary>
        private string String()
        {
            StringBuilder builder = new StringBuilder();
            do
            {
                char current = Take();
                if (current == '"')
                {
                    return builder.ToString();
                }
                // Raw control characters below space must be escaped and are rejected here.
                if (current < ' ')
                {
                    throw new FormatException();
                }
                if (current == '\\')
                {
                    current = Take();
                    switch (current)
                    {
                        case '"':
                        case '/':
                        case '\\':
                            break;
                        case 'b':
                            current = '\b';
                            break;
                        case 'f':
                            current = '\f';
                            break;
                        case 'n':
                            current = '\n';
                            break;
                        case 'r':
                            current = '\r';
                            break;
                        case 't':
                            current = '\t';
                            break;
                        case 'u':
                            current = Unicode();
                            break;
                        default:
                            throw new FormatException();
                    }
                }
                if (char.IsHighSurrogate(current))
                {
                    builder.Append(current);
                    char low = Take();
                    if (low == '\\')
                    {
                        if (Take() != 'u')
                        {
                            throw new FormatException();
                        }
                        low = Unicode();
                    }
                    if (!char.IsLowSurrogate(low))
                    {
                        throw new FormatException();
                    }
                    builder.Append(low);
                }
                else
                {
                    if (char.IsLowSurrogate(current))
                    {
                        throw new FormatException();
                    }
                    builder.Append(current);
                }
            }
            while (builder.Length <= 8192);
            throw new FormatException();
        }

        /// <summary>
        /// Reads exactly four hex digits in either case. For example, "00e9" builds
        /// ((0*16+0)*16+14)*16+9 = 233.
        /// </summary>
        private char Unicode()
        {
            int code = 0;
            for (int i = 0; i < 4; i++)
            {
                char digit = Take();
                int nibble = digit >= '0' && digit <= '9' ? digit - '0'
                    : digit >= 'a' && digit <= 'f' ? digit - 'a' + 10
                    : digit >= 'A' && digit <= 'F' ? digit - 'A' + 10
                    : -1;
                if (nibble < 0)
                {
                    throw new FormatException();
                }
                code = code * 16 + nibble;
            }
            return (char)code;
        }
    }
}
