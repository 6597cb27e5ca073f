/*
 * Keeps a local player profile (settings, experience, AI-match statistics and a window of recent
 * awards) in an immutable LocalProgressRecord. Each Try method returns a new record with Revision
 * raised by one, or hands back the input unchanged. TryApplyMatchResult runs a match through
 * eligibility, duplicate, clock, daily-cap and overflow rules before granting XP scaled by
 * difficulty. Serialize writes compact UTF-8 JSON with a fixed layout, and Parse reads it back
 * through a strict reader and ReadV1. Load failures are classed as Corrupt or Incompatible, and
 * IsValid is the shared gate for all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuariRen.Core
{
    public static class LocalProgress
    {
        public const int SchemaVersion = 1;
        public const string Kind = "cc.localProfile";
        public const string Trust = "local-untrusted";
        /// <summary>
        /// Size limit in bytes: Serialize throws above it, and Parse reports Incompatible before
        /// decoding.
        /// </summary>
        public const int MaxBytes = 64 * 1024;
        /// <summary>
        /// Capacity of RecentAwards. TryApplyMatchResult evicts the smallest-serial entry once a
        /// 33rd key is added, and IsValid rejects larger maps.
        /// </summary>
        public const int MaxRecentAwards = 32;
        public const int MaxMatchKeyLength = 64;
        /// <summary>
        /// Ceiling for every stored counter. SafeInteger accepts only 0 through this value, and the
        /// overflow checks in TryApplyMatchResult keep sums at or below it.
        /// </summary>
        public const long MaxInteger = 9007199254740991L;
        public const int MaxLevel = 100;
        /// <summary>
        /// Minimum elapsed seconds for a match to earn XP. A forfeit needs the longer
        /// ForfeitSeconds threshold instead.
        /// </summary>
        public const double NormalSeconds = 60.0;
        public const double ForfeitSeconds = 120.0;
        /// <summary>
        /// Base XP per outcome before the difficulty multiplier. For example, a hard win gives 40 ×
        /// 3 = 120 and an easy forfeit gives 10 × 1 = 10.
        /// </summary>
        public const long WinXp = 40L;
        public const long LossXp = 30L;
        public const long DrawXp = 30L;
        public const long ForfeitXp = 10L;
        /// <summary>
        /// Most awards per UTC day, so the ninth award on the same day returns DailyLimit.
        /// </summary>
        public const long AiDailyLimit = 8L;
        /// <summary>
        /// Deepest object nesting StrictJsonReader accepts, with the root object at depth 0.
        /// </summary>
        const int MaxDepth = 8;

        public static LocalProgressRecord NewRecord()
        {
            // A fresh profile: revision, XP, award serial and daily counters start at zero, with
            // default settings, empty AI stats, and null passed for the recent-award map.
            return new LocalProgressRecord(0, LocalSettings.Default, 0L, LocalModeStats.Empty, false, 0L, null, 0L, 0L);
        }

        /// <summary>
        /// Cumulative XP needed to reach a level, with n = level − 1 giving 100n + 25n(n − 1).
        /// Level 1 needs 0, level 2 needs 100, level 3 needs 250, level 4 needs 450 and level 100
        /// needs 252,450. Levels outside 1..100 throw.
        /// </summary>
        public static long XpForLevel(int level)
        {
            if (level < 1 || level > MaxLevel) throw new ArgumentOutOfRangeException(nameof(level));
            long n = level - 1L;
            return 100L * n + 25L * n * (n - 1);
        }

        public static int LevelForXp(long totalXp)
        {
            // Negative or over-limit totals fall back to level 1 instead of throwing.
            if (totalXp < 0 || totalXp > MaxInteger) return 1;
            int lo = 1, hi = MaxLevel;
            while (lo < hi)
            {
                // Rounding mid upward lets lo advance when hi = lo + 1, so the loop always ends.
                // It finds the highest level whose threshold is at most totalXp: 300 XP lands on
                // level 3 because 250 ≤ 300 < 450.
                int mid = (lo + hi + 1) / 2;
                if (XpForLevel(mid) <= totalXp) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        public static long MultiplierForDifficulty(string difficulty)
        {
            // Exact, case-sensitive match: "easy" gives 1, "hard" gives 3, and any other string,
            // including null or "Easy", gives 2.
            return difficulty == "easy" ? 1L : difficulty == "hard" ? 3L : 2L;
        }

        public static bool TryWithSettings(LocalProgressRecord record, LocalSettings settings, out LocalProgressRecord updated)
        {
            // On rejection the caller gets the input record back together with false.
            updated = record;
            // A record already at the revision ceiling cannot be bumped, so it is refused rather
            // than overflowing.
            if (!IsValid(record) || settings == null || !settings.IsValid || record.Revision >= MaxInteger) return false;
            updated = new LocalProgressRecord(record.Revision + 1, settings, record.TotalXp, record.Ai, record.TrainingCompleted, record.AwardSerial, record.RecentAwards, record.AiDailyDay, record.AiDailyCount);
            return true;
        }

        public static bool TryMarkTrainingCompleted(LocalProgressRecord record, out LocalProgressRecord updated)
        {
            updated = record;
            if (!IsValid(record) || record.Revision >= MaxInteger) return false;
            // An already-completed profile reports success without a new revision, so repeated
            // calls leave Revision unchanged.
            if (record.TrainingCompleted) return true;
            updated = new LocalProgressRecord(record.Revision + 1, record.Settings, record.TotalXp, record.Ai, true, record.AwardSerial, record.RecentAwards, record.AiDailyDay, record.AiDailyCount);
            return true;
        }

        public static LocalAwardStatus TryApplyMatchResult(LocalProgressRecord record, LocalMatchResult result, out LocalProgressRecord updated, out long xp)
        {
            updated = record;
            xp = 0L;
            // Structural checks come first and yield Invalid. The later checks yield softer
            // statuses, so their order decides which status a caller sees when several apply.
            if (!IsValid(record) || result == null || !ValidMatchKey(result.MatchKey) || result.UtcDay < 0 || result.UtcDay > MaxInteger || double.IsNaN(result.ElapsedSeconds) || double.IsInfinity(result.ElapsedSeconds) || result.ElapsedSeconds < 0 || !Enum.IsDefined(typeof(LocalAwardOutcome), result.Outcome))
                return LocalAwardStatus.Invalid;
            if (result.Kind != MatchKind.Normal && result.Kind != MatchKind.Blitz) return LocalAwardStatus.Ineligible;
            bool resign = result.Outcome == LocalAwardOutcome.Forfeit;
            // The match must have Acted and lasted long enough: 60 seconds normally, 120 for a
            // forfeit. A 90-second win passes, but a 90-second forfeit is Ineligible.
            if (!result.Acted || result.ElapsedSeconds < (resign ? ForfeitSeconds : NormalSeconds)) return LocalAwardStatus.Ineligible;
            // Forfeits qualify without Ended, while every other outcome must have ended.
            if (!resign && !result.Ended) return LocalAwardStatus.Unfinished;
            // Only keys still held in the recent window are detected as repeats.
            if (record.RecentAwards.ContainsKey(result.MatchKey)) return LocalAwardStatus.Duplicate;
            // A day earlier than the stored daily day is refused as Clock rather than counted.
            if (result.UtcDay < record.AiDailyDay) return LocalAwardStatus.Clock;
            // The daily count carries over only on the same day. With stored day 10 and count 8,
            // another award on day 10 is blocked, but day 11 starts again from 0.
            long currentCount = result.UtcDay == record.AiDailyDay ? record.AiDailyCount : 0L;
            if (currentCount >= AiDailyLimit) return LocalAwardStatus.DailyLimit;
            long mult = MultiplierForDifficulty(result.Difficulty);
            long delta; bool win = false, loss = false;
            // Forfeits count as losses, and draws add to matches but to neither wins nor losses.
            // Loss and any other defined outcome fall to the default branch.
            switch (result.Outcome)
            {
                case LocalAwardOutcome.Forfeit: delta = ForfeitXp * mult; loss = true; break;
                case LocalAwardOutcome.Draw: delta = DrawXp * mult; break;
                case LocalAwardOutcome.Win: delta = WinXp * mult; win = true; break;
                default: delta = LossXp * mult; loss = true; break;
            }
            LocalModeStats oldStats = record.Ai;
            // Every sum about to be written is checked against MaxInteger before anything changes.
            // On Overflow, updated is still the original record and xp is still 0.
            if (record.TotalXp > MaxInteger - delta || record.AwardSerial >= MaxInteger || oldStats.Matches >= MaxInteger || (win && oldStats.Wins >= MaxInteger) || (loss && oldStats.Losses >= MaxInteger) || record.Revision >= MaxInteger)
                return LocalAwardStatus.Overflow;
            long nextSerial = record.AwardSerial + 1;
            // A fresh ordinal map is built, so the input record's map is never modified.
            var awards = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, long> pair in record.RecentAwards) awards[pair.Key] = pair.Value;
            awards[result.MatchKey] = nextSerial;
            // Adding one key can exceed the cap by exactly one. IsValid keeps serials unique and
            // the new serial is the largest, so the removed smallest-serial entry is always an
            // older award.
            if (awards.Count > MaxRecentAwards)
            {
                string oldest = null; long min = long.MaxValue;
                foreach (KeyValuePair<string, long> pair in awards)
                {
                    if (pair.Value < min) { oldest = pair.Key; min = pair.Value; }
                }
                awards.Remove(oldest);
            }
            LocalModeStats updatedStats = new LocalModeStats(oldStats.Matches + 1L, oldStats.Wins + (win ? 1L : 0L), oldStats.Losses + (loss ? 1L : 0L));
            // The daily window moves to the match's day, so the first award on a new day sets the
            // count to 1.
            updated = new LocalProgressRecord(record.Revision + 1, record.Settings, record.TotalXp + delta, updatedStats, record.TrainingCompleted, nextSerial, awards, result.UtcDay, currentCount + 1L);
            xp = delta;
            return LocalAwardStatus.Awarded;
        }

        /// <summary>
        /// Checks shape, ranges and cross-field consistency. Serialize, Parse and every Try method
        /// depend on it.
        /// </summary>
        public static bool IsValid(LocalProgressRecord record)
        {
            if (record == null || record.SchemaVersion != SchemaVersion || record.Settings == null || !record.Settings.IsValid || record.Ai == null) return false;
            if (!SafeInteger(record.Revision) || !SafeInteger(record.TotalXp) || !SafeInteger(record.AwardSerial) || !SafeInteger(record.AiDailyDay) || !SafeInteger(record.AiDailyCount) || !SafeInteger(record.Ai.Matches) || !SafeInteger(record.Ai.Wins) || !SafeInteger(record.Ai.Losses)) return false;
            // Wins plus losses may not exceed matches. Comparing Losses with Matches − Wins avoids
            // adding two large values: 10 matches with 6 wins allow at most 4 losses.
            if (record.Ai.Wins > record.Ai.Matches || record.Ai.Losses > record.Ai.Matches - record.Ai.Wins) return false;
            if (record.RecentAwards.Count > MaxRecentAwards) return false;
            var serials = new HashSet<long>();
            foreach (KeyValuePair<string, long> pair in record.RecentAwards)
            {
                // Each award serial must lie in 1..AwardSerial and be distinct, which is what lets
                // eviction pick a single oldest entry.
                if (!ValidMatchKey(pair.Key) || pair.Value <= 0 || pair.Value > record.AwardSerial || !serials.Add(pair.Value)) return false;
            }
            return true;
        }

        /// <summary>
        /// Field names and nesting mirror the exact key sets ReadV1 demands. Any field added here
        /// must also be added there, or Parse reports Incompatible with reason "fields".
        /// </summary>
        public static byte[] Serialize(LocalProgressRecord record)
        {
            if (!IsValid(record)) throw new ArgumentException("Invalid local progress record.", nameof(record));
            LocalSettings s = record.Settings;
            var b = new StringBuilder(512);
            b.Append('{');
            b.Append("\"schemaVersion\":").Append(SchemaVersion);
            b.Append(",\"kind\":"); WriteString(b, Kind);
            b.Append(",\"trust\":"); WriteString(b, Trust);
            b.Append(",\"revision\":").Append(Num(record.Revision));
            b.Append(",\"settings\":{");
            b.Append("\"locale\":"); WriteString(b, s.Locale);
            b.Append(",\"volume\":{");
            // Volumes are written with invariant culture, and ReadV1 accepts only whole numbers
            // from 0 to 1000 for them.
            b.Append("\"master\":").Append(s.MasterVolume.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.Append(",\"music\":").Append(s.MusicVolume.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.Append(",\"voice\":").Append(s.VoiceVolume.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.Append(",\"sfx\":").Append(s.SfxVolume.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.Append(",\"ambient\":").Append(s.AmbientVolume.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.Append("}}");
            b.Append(",\"progress\":{");
            b.Append("\"totalXp\":").Append(Num(record.TotalXp));
            b.Append(",\"stats\":{\"ai\":{\"matches\":").Append(Num(record.Ai.Matches));
            b.Append(",\"wins\":").Append(Num(record.Ai.Wins));
            b.Append(",\"losses\":").Append(Num(record.Ai.Losses)); b.Append("}}");
            b.Append(",\"trainingCompleted\":").Append(record.TrainingCompleted ? "true" : "false");
            b.Append(",\"awardSerial\":").Append(Num(record.AwardSerial));
            b.Append(",\"recentAwards\":{");
            bool first = true;
            foreach (KeyValuePair<string, long> pair in record.RecentAwards)
            {
                if (!first) b.Append(','); first = false;
                WriteString(b, pair.Key); b.Append(':').Append(Num(pair.Value));
            }
            b.Append("},\"aiDailyDay\":").Append(Num(record.AiDailyDay));
            b.Append(",\"aiDailyCount\":").Append(Num(record.AiDailyCount));
            b.Append("}}");
            // UTF-8 without a byte-order mark, matching Parse, which rejects a leading BOM.
            byte[] bytes = new UTF8Encoding(false).GetBytes(b.ToString());
            // Size is checked after encoding because the limit is counted in bytes, not
            // characters.
            if (bytes.Length > MaxBytes) throw new InvalidOperationException("Local progress exceeds size limit.");
            return bytes;
        }

        /// <summary>
        /// Corrupt means a damaged version-1 file, while Incompatible means input that looks like
        /// another format, version or layout. Every result carries the raw bytes back to the
        /// caller.
        /// </summary>
        public static LocalLoadResult Parse(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return Fail(LocalLoadStatus.Corrupt, "empty", bytes);
            if (bytes.Length > MaxBytes) return Fail(LocalLoadStatus.Incompatible, "size", bytes);
            string text;
            // The throwing decoder turns invalid UTF-8 into an exception instead of replacement
            // characters.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (ArgumentException) { return Fail(LocalLoadStatus.Incompatible, "encoding", bytes); }
            // The decoder keeps a BOM as U+FEFF at the start of the text, which is why it can be
            // caught here.
            if (text.Length > 0 && text[0] == '\uFEFF') return Fail(LocalLoadStatus.Incompatible, "bom", bytes);
            Dictionary<string, object> root;
            try { root = new StrictJsonReader(text).ReadDocument() as Dictionary<string, object>; }
            catch (FormatException) { return FailUnlessForeignVersion("syntax", text, bytes); }
            if (root == null) return FailUnlessForeignVersion("root", text, bytes);
            object rawVersion;
            long version;
            // A missing, non-integer or out-of-range version is treated like a syntax failure and
            // goes through the same scan.
            if (!root.TryGetValue("schemaVersion", out rawVersion) || !(rawVersion is long) || (version = (long)rawVersion) < 0 || version > MaxInteger)
                return FailUnlessForeignVersion("schemaVersion", text, bytes);
            // Any other well-formed version number is Incompatible, never Corrupt.
            if (version != SchemaVersion) return Fail(LocalLoadStatus.Incompatible, "schemaVersion", bytes);
            // An InvalidCastException while reading the record is reported as Corrupt with reason
            // "type".
            try
            {
                string reason; bool incompatible;
                LocalProgressRecord record = ReadV1(root, out reason, out incompatible);
                if (record == null) return Fail(incompatible ? LocalLoadStatus.Incompatible : LocalLoadStatus.Corrupt, reason, bytes);
                return new LocalLoadResult(LocalLoadStatus.Loaded, record, null, bytes);
            }
            catch (InvalidCastException) { return Fail(LocalLoadStatus.Corrupt, "type", bytes); }
        }

        /// <summary>
        /// Rebuilds a version-1 record one object level at a time. A wrong set of field names or a
        /// wrong kind sets incompatible. Wrong types or values leave it false, which Parse maps to
        /// Corrupt, and reason names the failing part.
        /// </summary>
        static LocalProgressRecord ReadV1(Dictionary<string, object> root, out string reason, out bool incompatible)
        {
            incompatible = false;
            if (!Keys(root, out reason, "schemaVersion", "kind", "trust", "revision", "settings", "progress")) { incompatible = true; return null; }
            string kind = root["kind"] as string;
            if (kind == null || kind != Kind) { reason = "kind"; incompatible = true; return null; }
            string trust = root["trust"] as string;
            // A mismatched trust tag is classed as Corrupt, not Incompatible.
            if (trust == null || trust != Trust) { reason = "trust"; return null; }
            long revision;
            if (!Int(root, "revision", out revision)) { reason = "revision"; return null; }
            var settings = root["settings"] as Dictionary<string, object>;
            if (settings == null) { reason = "settings"; return null; }
            if (!Keys(settings, out reason, "locale", "volume")) { incompatible = true; return null; }
            var volume = settings["volume"] as Dictionary<string, object>;
            if (volume == null) { reason = "volume"; return null; }
            if (!Keys(volume, out reason, "master", "music", "voice", "sfx", "ambient")) { incompatible = true; return null; }
            string locale = settings["locale"] as string;
            int master, music, voice, sfx, ambient;
            // Each volume must be an integer from 0 to 1000, and LocalSettings.IsValid then
            // applies its own rules.
            if (locale == null || !Volume(volume, "master", out master) || !Volume(volume, "music", out music) || !Volume(volume, "voice", out voice) || !Volume(volume, "sfx", out sfx) || !Volume(volume, "ambient", out ambient)) { reason = "settings"; return null; }
            LocalSettings localSettings = new LocalSettings(locale, master, music, voice, sfx, ambient);
            if (!localSettings.IsValid) { reason = "settings"; return null; }
            var progress = root["progress"] as Dictionary<string, object>;
            if (progress == null) { reason = "progress"; return null; }
            if (!Keys(progress, out reason, "totalXp", "stats", "trainingCompleted", "awardSerial", "recentAwards", "aiDailyDay", "aiDailyCount")) { incompatible = true; return null; }
            var stats = progress["stats"] as Dictionary<string, object>;
            if (stats == null) { reason = "stats"; return null; }
            if (!Keys(stats, out reason, "ai")) { incompatible = true; return null; }
            var ai = stats["ai"] as Dictionary<string, object>;
            if (ai == null) { reason = "stats"; return null; }
            if (!Keys(ai, out reason, "matches", "wins", "losses")) { incompatible = true; return null; }
            long xp, matches, wins, losses, serial, day, count;
            object raw;
            // One combined check covers all progress values: trainingCompleted must be a JSON
            // boolean and recentAwards an object.
            if (!Int(progress, "totalXp", out xp) || !Int(ai, "matches", out matches) || !Int(ai, "wins", out wins) || !Int(ai, "losses", out losses) || !((raw = progress["trainingCompleted"]) is bool) || !Int(progress, "awardSerial", out serial) || !Int(progress, "aiDailyDay", out day) || !Int(progress, "aiDailyCount", out count) || !(progress["recentAwards"] is Dictionary<string, object> rawAwards)) { reason = "progress"; return null; }
            bool training = (bool)raw;
            var awards = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> pair in rawAwards)
            {
                long value;
                // Award values only need to be integers here; range and uniqueness are left to
                // IsValid below.
                if ((raw = pair.Value) is long) value = (long)raw; else { reason = "recentAwards"; return null; }
                awards[pair.Key] = value;
            }
            LocalProgressRecord record = new LocalProgressRecord(revision, localSettings, xp, new LocalModeStats(matches, wins, losses), training, serial, awards, day, count);
            // The final IsValid catches cross-field limits such as wins above matches or an award
            // serial above awardSerial.
            if (!IsValid(record)) { reason = "limits"; return null; }
            reason = null;
            return record;
        }

        static LocalLoadResult Fail(LocalLoadStatus status, string reason, byte[] bytes)
        {
            return new LocalLoadResult(status, null, reason, bytes);
        }

        /// <summary>
        /// If a top-level schemaVersion can be recovered, version 1 means Corrupt and any other
        /// means Incompatible. Otherwise text starting like a JSON object or array is Incompatible,
        /// and anything else Corrupt. {"schemaVersion":2,"x":1.5} fails the strict reader on the
        /// decimal but scans as version 2, so it is Incompatible.
        /// </summary>
        static LocalLoadResult FailUnlessForeignVersion(string reason, string text, byte[] bytes)
        {
            long version;
            if (TryFindTopLevelVersion(text, out version))
                return Fail(version == SchemaVersion ? LocalLoadStatus.Corrupt : LocalLoadStatus.Incompatible, reason, bytes);
            string trimmed = text.TrimStart();
            return Fail(trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal) ? LocalLoadStatus.Incompatible : LocalLoadStatus.Corrupt, reason, bytes);
        }

        /// <summary>
        /// A loose scan that tolerates syntax the strict reader refuses. It tracks depth from
        /// braces and brackets outside strings and skips string contents. It accepts a depth-1
        /// "schemaVersion" key followed by a colon, digits, and then a comma, closing brace or end
        /// of text. A malformed value or a second matching key returns false.
        /// </summary>
        static bool TryFindTopLevelVersion(string text, out long version)
        {
            version = 0L;
            int depth = 0;
            bool found = false;
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                if (c == '{' || c == '[') { depth++; continue; }
                if (c == '}' || c == ']') { depth--; continue; }
                if (c != '"') continue;
                int start = ++index;
                bool escaped = false;
                while (index < text.Length && text[index] != '"')
                {
                    // A backslash skips the next character and marks the string, so an escaped key
                    // is never taken as schemaVersion.
                    if (text[index] == '\\') { escaped = true; index++; }
                    index++;
                }
                // An unterminated string ends the scan.
                if (index >= text.Length) break;
                if (depth != 1 || escaped || text.Substring(start, index - start) != "schemaVersion")
                    continue;
                int pos = index + 1;
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
                // A matching string with no colon after it is a value, not a key, so scanning
                // continues.
                if (pos >= text.Length || text[pos++] != ':') continue;
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
                int digits = pos;
                while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9') pos++;
                long parsed;
                // Only unsigned digits count, and a digit run too large for a long fails TryParse.
                if (digits == pos || !long.TryParse(text.Substring(digits, pos - digits), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out parsed)) return false;
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
                if (pos < text.Length && text[pos] != ',' && text[pos] != '}') return false;
                if (found) return false;
                version = parsed;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Requires exactly the listed keys by comparing counts and checking each name, so an extra
        /// field and a missing field both fail with "fields".
        /// </summary>
        static bool Keys(Dictionary<string, object> value, out string reason, params string[] required)
        {
            reason = null;
            if (value.Count != required.Length) { reason = "fields"; return false; }
            foreach (string key in required) if (!value.ContainsKey(key)) { reason = "fields"; return false; }
            return true;
        }

        /// <summary>
        /// Reads a key that Keys has already proven present; the value must be a parsed integer
        /// within 0..MaxInteger.
        /// </summary>
        static bool Int(Dictionary<string, object> value, string key, out long result)
        {
            result = 0L;
            object raw = value[key];
            long number;
            if (!(raw is long) || !SafeInteger(number = (long)raw)) return false;
            result = number;
            return true;
        }

        static bool Volume(Dictionary<string, object> value, string key, out int result)
        {
            result = 0;
            // Only whole numbers from 0 to 1000 pass; strings and booleans fail the type test.
            if (!(value[key] is long) || (long)value[key] < 0L || (long)value[key] > 1000L) return false;
            result = (int)(long)value[key];
            return true;
        }

        static bool SafeInteger(long value) { return value >= 0 && value <= MaxInteger; }

        /// <summary>
        /// Keys are 1 to 64 characters of ASCII letters, digits, '-', '_', ':' or '.'. For example,
        /// "m-42:a" passes and "m 42" fails on the space.
        /// </summary>
        static bool ValidMatchKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length > MaxMatchKeyLength) return false;
            foreach (char c in key)
            {
                if (c >= 'a' && c <= 'z') continue;
                if (c >= 'A' && c <= 'Z') continue;
                if (c >= '0' && c <= '9') continue;
                if (c == '-' || c == '_' || c == ':' || c == '.') continue;
                return false;
            }
            return true;
        }

        static string Num(long value) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        static void WriteString(StringBuilder b, string value) { b.Append('"').Append(value).Append('"'); }

        /// <summary>
        /// Reads a strict subset of JSON: objects, strings, non-negative integers, true and false.
        /// Arrays, null, negatives, decimals and escapes all throw FormatException, which Parse
        /// catches.
        /// </summary>
        sealed class StrictJsonReader
        {
            readonly string text;
            int pos;
            public StrictJsonReader(string text) { this.text = text; }
            public object ReadDocument()
            {
                object value = ReadValue(0);
                SkipWhitespace();
                // Anything other than whitespace after the root value is rejected.
                if (pos != text.Length) throw new FormatException("trailing");
                return value;
            }
            object ReadValue(int depth)
            {
                SkipWhitespace();
                // Depth rises by one per nested object, so values may sit at most eight objects
                // below the root.
                if (depth > MaxDepth || pos >= text.Length) throw new FormatException("depth");
                char c = text[pos];
                if (c == '{') return ReadObject(depth);
                if (c == '"') return ReadString();
                if (c >= '0' && c <= '9') return ReadInteger();
                if (Match("true")) return true;
                if (Match("false")) return false;
                throw new FormatException("value");
            }
            Dictionary<string, object> ReadObject(int depth)
            {
                var result = new Dictionary<string, object>(StringComparer.Ordinal);
                pos++;
                if (Peek('}')) { pos++; return result; }
                while (true)
                {
                    if (!Peek('"')) throw new FormatException("key");
                    string key = ReadString();
                    if (!Peek(':')) throw new FormatException("colon");
                    pos++;
                    // Duplicate keys are rejected rather than overwritten.
                    if (result.ContainsKey(key)) throw new FormatException("duplicate");
                    result[key] = ReadValue(depth + 1);
                    // After a comma the loop demands another key, so a trailing comma fails with
                    // "key".
                    if (!Peek(',')) break;
                    pos++;
                }
                if (!Peek('}')) throw new FormatException("separator");
                pos++;
                return result;
            }
            string ReadString()
            {
                int start = ++pos;
                while (pos < text.Length && text[pos] != '"')
                {
                    char c = text[pos];
                    // Only printable ASCII is allowed and backslashes are refused, so strings
                    // never need unescaping.
                    if (c < 0x20 || c > 0x7E || c == '\\') throw new FormatException("string");
                    // Counts characters consumed, so the 257th throws and content is capped at
                    // 256.
                    if (++pos - start > 256) throw new FormatException("length");
                }
                if (pos >= text.Length) throw new FormatException("unterminated");
                return text.Substring(start, pos++ - start);
            }
            long ReadInteger()
            {
                int start = pos;
                while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9') pos++;
                int length = pos - start;
                // At most 16 digits, and no leading zero except for 0 itself. Sixteen digits can
                // still exceed MaxInteger, which Int rejects later.
                if (length > 16 || (length > 1 && text[start] == '0')) throw new FormatException("integer");
                // A trailing '.' or exponent is refused instead of being left for the next token.
                if (pos < text.Length && (text[pos] == '.' || text[pos] == 'e' || text[pos] == 'E')) throw new FormatException("integer");
                return long.Parse(text.Substring(start, length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
            }
            bool Match(string literal)
            {
                // Ordinal comparison at the current position, so a shorter remainder simply fails
                // to match.
                if (string.CompareOrdinal(text, pos, literal, 0, literal.Length) != 0) return false;
                pos += literal.Length;
                return true;
            }
            bool Peek(char c) { SkipWhitespace(); return pos < text.Length && text[pos] == c; }
            /// <summary>
            /// Only space, tab, line feed and carriage return are skipped.
            /// </summary>
            void SkipWhitespace() { while (pos < text.Length && (text[pos] == ' ' || text[pos] == '\t' || text[pos] == '\n' || text[pos] == '\r')) pos++; }
        }
    }
}
