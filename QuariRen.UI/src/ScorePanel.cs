/*
 * Draws a scoreboard window through the HudPanel hooks: Build creates it and Refresh fills it.
 * Refresh returns at once while the board is closed. When open, each refresh reads the view and
 * the row source, writes the title with a match clock, and grows the window by 20 units per row.
 * It reuses a list of row labels that only grows; rows beyond the current count are hidden.
 * SetOpen calls EnsureBuilt before it touches window, which is created in Build.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The hold-TAB scoreboard: one row per commander, coloured by relation, with unknown values
    /// shown as N/A, and the match clock. View only.
    /// </summary>
    public sealed class ScorePanel : HudPanel
    {
        private static readonly Color LocalColor = new Color(1f, 0.86f, 0.4f, 1f);
        private static readonly Color AllyColor = new Color(0.55f, 0.85f, 0.55f, 1f);
        private static readonly Color EnemyColor = new Color(0.95f, 0.45f, 0.4f, 1f);

        /// <summary>
        /// Row label i always sits at y offset -60 - 20i. Labels are never removed, only hidden.
        /// </summary>
        private readonly List<Text> rows = new List<Text>();
        private Func<ViewProjection> view;
        private Func<IReadOnlyList<HudScoreRow>> source;
        private bool open;
        private Image window;
        private Text title;
        private Text header;

        public bool IsOpen { get { return open; } }

        protected override int SortingOrder { get { return 40; } }

        public void Bind(Func<ViewProjection> currentView) { view = currentView; }

        public void SetScoreSource(Func<IReadOnlyList<HudScoreRow>> rowsSource) { source = rowsSource; }

        public void SetOpen(bool value)
        {
            open = value;
            EnsureBuilt();
            MenuKit.SetActive(window, open);
        }

        public void ResetMatchLifecycle()
        {
            // Closes the board and hides every pooled row, so rows from the last match do not show
            // before the next Refresh rewrites them.
            SetOpen(false);
            foreach (Text row in rows) MenuKit.SetActive(row, false);
        }

        /// <summary>"Name  team  kills  lost  credits", each unknown value as N/A.</summary>
        public static string RowText(HudScoreRow row)
        {
            // The columns use fixed widths: name 22, team 8, kills 8, lost 7. PadRight does not
            // truncate, so a longer name pushes the later columns to the right.
            return (row.Name ?? string.Empty).PadRight(22) + row.Team.ToString().PadRight(8)
                + Value(row.Kills).PadRight(8) + Value(row.Lost).PadRight(7) + Value(row.Credits);
        }

        /// <summary>
        /// For example, a null kills value gives "N/A" and 12 gives "12".
        /// </summary>
        private static string Value(long? value) { return value.HasValue ? value.Value.ToString() : "N/A"; }

        public static Color RelationColor(HudScoreRelation relation)
        {
            // Any relation other than Local or Ally gets the enemy colour.
            return relation == HudScoreRelation.Local ? LocalColor : relation == HudScoreRelation.Ally ? AllyColor : EnemyColor;
        }

        protected override void Build()
        {
            window = MenuKit.Box("Scoreboard", Root, MenuKit.WindowColor);
            MenuKit.Place(window.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(520f, 72f));
            title = MenuKit.Label("Title", window.transform, LabelFont, 16, MenuKit.AccentColor, TextAnchor.MiddleLeft);
            MenuKit.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(12f, -8f), new Vector2(496f, 24f));
            header = MenuKit.Label("Header", window.transform, BodyFont, 12, MenuKit.MutedTextColor, TextAnchor.MiddleLeft);
            MenuKit.Place(header.rectTransform, new Vector2(0f, 1f), new Vector2(12f, -36f), new Vector2(496f, 20f));
            // The new window's active state follows open, in case SetOpen ran before Build.
            window.gameObject.SetActive(open);
        }

        protected override void Refresh()
        {
            if (!open) return;
            ViewProjection current = Read(view);
            // A missing view or a negative server time leaves out the clock. For example, 125.7 s
            // is floored to 125 and shown as "02:05". Only the minutes component appears, so 3725
            // s also reads "02:05".
            string clock = current != null && current.ServerTime >= 0d
                ? "   " + TimeSpan.FromSeconds(Math.Floor(current.ServerTime)).ToString(@"mm\:ss") : string.Empty;
            MenuKit.SetText(title, LocaleAdapter.Get("scoreTitle") + clock);
            MenuKit.SetText(header, LocaleAdapter.Get("scoreHeader"));
            IReadOnlyList<HudScoreRow> list = Read(source);
            int count = list == null ? 0 : list.Count;
            // For example, 4 rows make the window 72 + 80 = 152 units tall.
            window.rectTransform.sizeDelta = new Vector2(520f, 72f + count * 20f);
            for (int i = 0; i < count; i++)
            {
                // A new label is created only when the list has more rows than ever shown before.
                if (rows.Count <= i)
                {
                    Text text = MenuKit.Label("Row" + i, window.transform, BodyFont, 12, MenuKit.TextColor, TextAnchor.MiddleLeft);
                    MenuKit.Place(text.rectTransform, new Vector2(0f, 1f), new Vector2(12f, -60f - i * 20f), new Vector2(496f, 20f));
                    rows.Add(text);
                }
                MenuKit.SetText(rows[i], RowText(list[i]));
                rows[i].color = RelationColor(list[i].Relation);
                MenuKit.SetActive(rows[i], true);
            }
            // Labels left over from a longer earlier list are hidden rather than destroyed.
            for (int i = count; i < rows.Count; i++) MenuKit.SetActive(rows[i], false);
        }
    }
}
