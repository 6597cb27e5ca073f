using System.Collections.Generic;
using System.Text;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.UI
{
    /// <summary>
    /// The HUD's text source over the Definitions' locale tables. It holds plain static state and
    /// never touches the engine, so it is safe in a tool or test context.
    /// </summary>
    public static class LocaleAdapter
    {
        /// <summary>
        /// HUD keys the shipped tables do not carry yet (action-bar labels and two hints). They
        /// are looked up first, so the buttons never show a raw key.
        /// </summary>
        private static readonly Dictionary<string, string[]> Supplement = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
        {
            ["unavailable"] = new[] { "Unavailable", "Indisponibil" },
            ["placeTouchHint"] = new[] { "drag the building, then ✔ to place", "trage clădirea, apoi ✔ pentru plasare" },
            ["act_cancel"] = new[] { "CANCEL", "ANULEAZĂ" },
            ["act_attackMove"] = new[] { "ATK MOVE", "ATAC" },
            ["act_reverse"] = new[] { "REVERSE", "ÎNAPOI" },
            ["act_box"] = new[] { "BOX", "SELECȚIE" },
            ["act_pan"] = new[] { "PAN", "DEPLASARE" },
            ["act_rotLeft"] = new[] { "ROT ◀", "ROT ◀" },
            ["act_rotRight"] = new[] { "ROT ▶", "ROT ▶" },
            ["act_leave"] = new[] { "LEAVE", "IEȘIRE" },
            ["act_stop"] = new[] { "STOP", "STOP" },
            ["act_scatter"] = new[] { "SCATTER", "ÎMPRĂȘTIE" },
            ["act_stance"] = new[] { "STANCE", "POZIȚIE" },
            ["act_home"] = new[] { "HOME", "BAZĂ" },
            ["act_alert"] = new[] { "ALERT", "ALERTĂ" },
            ["act_possess"] = new[] { "POSSESS", "PREIA" },
        };

        public static UiLocale CurrentLocale { get; set; } = UiLocale.En;

        /// <summary>The locale table id for the current display language.</summary>
        public static string LocaleId { get { return CurrentLocale == UiLocale.Ro ? "ro" : "en"; } }

        /// <summary>
        /// Text for a key in the current locale, falling back to English and then to the key
        /// itself; a null or empty key reads "".
        /// </summary>
        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            string[] pair;
            if (Supplement.TryGetValue(key, out pair)) return pair[CurrentLocale == UiLocale.Ro ? 1 : 0];
            return LocaleDefinitions.GetText(LocaleId, key);
        }

        /// <summary>
        /// Fills the table's printf-style slots (%d, %s) in order; any other '%' stays as text,
        /// so "SELL (50%)" is unchanged.
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            string template = Get(key);
            StringBuilder sb = new StringBuilder(template.Length + 16);
            int next = 0;
            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                if (c == '%' && i + 1 < template.Length && (template[i + 1] == 'd' || template[i + 1] == 's'))
                {
                    sb.Append(args != null && next < args.Length ? args[next] : string.Empty);
                    next++;
                    i++;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The command_* line for a refusal, e.g. InsufficientCredits → "command_insufficientCredits";
        /// None, or a reason the tables have no line for, reads "".
        /// </summary>
        public static string GetRefusalText(SafeRefusal refusal)
        {
            if (refusal == SafeRefusal.None) return string.Empty;
            string name = refusal.ToString();
            string key = "command_" + char.ToLowerInvariant(name[0]) + name.Substring(1);
            string text = Get(key);
            return text == key ? string.Empty : text;
        }
    }
}
