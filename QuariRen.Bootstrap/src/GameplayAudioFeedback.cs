/*
 * Turns projected match state and host-confirmed commands into audio cues for the local human
 * player. Both entry paths first Bind to the view's match stamp; a new stamp wipes the remembered
 * selection and the last voiced ordinal, so state from an earlier match or epoch does not carry
 * over. PresentSelection compares the player's own visible selection with the one seen on the
 * previous call and voices only additions. PlayAccepted and PlayAcceptedRequest both funnel into
 * PlayConfirmed, which plays at most once per increasing ordinal. UnitCue builds the cue name from
 * a verb and the mix of unit types involved.
 */
#nullable enable

using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Hosting;
using QuariRen.Input;
using QuariRen.Presentation;

namespace QuariRen.Bootstrap
{
    /// <summary>Presentation-only feedback from already-projected state or a host-stamped accepted command.</summary>
    public sealed class GameplayAudioFeedback
    {
        readonly AudioManager audio;
        /// <summary>
        /// Stamp that the cached selection and ordinal belong to; bound stays false until the first
        /// Bind and again after Reset.
        /// </summary>
        MatchStamp stamp;
        bool bound;
        /// <summary>
        /// Highest confirmed ordinal already handled. It is zero after Reset, so an ordinal of zero
        /// or below is silent.
        /// </summary>
        long lastAcceptedOrdinal;
        /// <summary>
        /// Selection seen on the previous PresentSelection call; nextSelected is scratch that is
        /// rebuilt each call and then copied into it.
        /// </summary>
        readonly HashSet<EntityKey> selected = new HashSet<EntityKey>();
        readonly HashSet<EntityKey> nextSelected = new HashSet<EntityKey>();
        /// <summary>
        /// Scratch list reused by PresentSelection and PlayConfirmed; each clears it before filling
        /// it.
        /// </summary>
        readonly List<ViewEntityDto> ownUnits = new List<ViewEntityDto>();
        public GameplayAudioFeedback(AudioManager audio) { this.audio = audio ?? throw new ArgumentNullException("audio"); }

        public void Reset() { selected.Clear(); nextSelected.Clear(); ownUnits.Clear(); stamp = default(MatchStamp); bound = false; lastAcceptedOrdinal = 0; }
        void Bind(MatchStamp current)
        {
            // Same stamp keeps the cache. A different stamp (new match or epoch) resets everything
            // before adopting the new stamp.
            if (bound && stamp.Equals(current)) return;
            Reset(); stamp = current; bound = true;
        }

        // Select voices only own visible entities that newly entered the selection. Repeated/stale snapshots are quiet.
        public void PresentSelection(ViewProjection view, long humanOwner, SelectionState selection)
        {
            // A humanOwner of 0 means there is no local player, so nothing is voiced.
            if (view == null || selection == null || humanOwner == 0) return;
            Bind(view.Stamp);
            nextSelected.Clear(); ownUnits.Clear();
            var selectedUnits = selection.SelectedUnits;
            bool building = false;
            for (int i = 0; i < view.Entities.Count; i++)
            {
                ViewEntityDto e = view.Entities[i];
                if (!OwnVisible(e, view, humanOwner)) continue;
                // Units match the selection by whole key; a building counts only when it is the
                // single SelectedBuilding.
                if (e.Kind == EntityKind.Unit && selectedUnits.Contains(e.Key)) { nextSelected.Add(e.Key); ownUnits.Add(e); }
                else if (e.Kind == EntityKind.Building && selection.SelectedBuilding.HasValue && selection.SelectedBuilding.Value.Equals(e.Key))
                {
                    nextSelected.Add(e.Key); building = true;
                }
            }
            // An identical set plays nothing and leaves the cache as it is, so repeated snapshots
            // stay quiet.
            if (selected.SetEquals(nextSelected)) return;
            // Only additions trigger a cue. Going from {A,B} to {A} updates the cache silently,
            // while going from {A} to {A,B} plays.
            bool changed = false;
            foreach (EntityKey k in nextSelected) if (!selected.Contains(k)) { changed = true; break; }
            selected.Clear(); selected.UnionWith(nextSelected);
            if (!changed) return;
            // Selected units take priority over a selected building; a building alone gives the
            // generic click.
            if (ownUnits.Count > 0) audio.PlayCue(UnitCue(ownUnits, "Select"));
            else if (building) audio.PlayCue("UiClick");
        }

        public void PlayAccepted(HostAcceptedCommand command, ViewProjection view, long humanOwner)
        { PlayConfirmed(command.Stamp, command.Kind, command.Payload, command.ReceiveOrdinal, view, humanOwner); }

        // Sandbox has no receipt/ordinal timeline; its fallback consumer supplies exactly one accepted queue turn.
        public void PlayAcceptedRequest(MatchStamp current, CommandRequest request, long confirmedOrdinal, ViewProjection view, long humanOwner)
        {
            // Requests from another match or epoch are dropped before they can advance the
            // ordinal.
            if (request == null || request.MatchUid != current.MatchUid || request.Epoch != current.Epoch) return;
            PlayConfirmed(current, request.Kind, request.Payload, confirmedOrdinal, view, humanOwner);
        }

        void PlayConfirmed(MatchStamp current, CommandKind kind, CommandPayload payload, long ordinal, ViewProjection view, long humanOwner)
        {
            // The command's stamp must equal the view's stamp, so a command is never matched
            // against entities from a different match.
            if (view == null || humanOwner == 0 || !current.Equals(view.Stamp) || payload == null) return;
            Bind(view.Stamp);
            // Deduplicates by ordinal: the sequence 3, 3, 2, 4 handles only 3 and 4. The ordinal
            // is recorded even when the kind then plays nothing.
            if (ordinal <= lastAcceptedOrdinal) return;
            lastAcceptedOrdinal = ordinal;
            switch (kind)
            {
                case CommandKind.PlaceBuilding: audio.PlayCue("UiPlace"); return;
                case CommandKind.SellBuilding: audio.PlayCue("StructureSold"); audio.PlayCue("CashRegister"); return;
                case CommandKind.RepairBuilding: audio.PlayCue("RepairBuilding"); return;
                // Confirmed queue admission only clicks; production/sandbox DTO completion owns the unit voice.
                case CommandKind.ProduceUnit: case CommandKind.CancelProduction: audio.PlayCue("UiClick"); return;
                default: break;
            }
            string verb;
            // Kinds aimed at units map to a verb; any other kind ends here with no cue.
            switch (kind)
            {
                case CommandKind.AttackTarget: case CommandKind.AttackMove: verb = "Attack"; break;
                case CommandKind.Move: case CommandKind.EnterStructure: case CommandKind.SetRallyPoint: case CommandKind.Stop:
                    verb = "Order"; break;
                default: return;
            }
            ownUnits.Clear();
            // Payload selection is matched by entity Id only. The match uid is checked separately
            // by OwnVisible.
            var selectedIds = payload.Selection;
            for (int i = 0; i < view.Entities.Count; i++)
            {
                ViewEntityDto e = view.Entities[i];
                if (!OwnVisible(e, view, humanOwner) || e.Kind != EntityKind.Unit || !selectedIds.Contains(e.Key.Id)) continue;
                ownUnits.Add(e);
            }
            if (ownUnits.Count > 0) audio.PlayCue(UnitCue(ownUnits, verb));
        }

        /// <summary>
        /// True only for a live entity owned by the player with a valid key from the view's own
        /// match uid.
        /// </summary>
        static bool OwnVisible(ViewEntityDto e, ViewProjection view, long owner)
        {
            return e != null && e.IsAlive && e.Owner == owner && e.Key.IsValid && e.Key.MatchUid == view.Stamp.MatchUid;
        }

        /// <summary>
        /// Engineer, Medic and AttackDog are recognised by id first. Other ids found in
        /// UnitDefinitions count as vehicle or infantry by category, and unknown ids count as
        /// nothing.
        /// </summary>
        static string UnitCue(IReadOnlyList<ViewEntityDto> units, string verb)
        {
            bool engineer = false, medic = false, dog = false, vehicle = false, infantry = false;
            for (int i = 0; i < units.Count; i++)
            {
                string id = units[i].DefinitionId;
                if (id == "Engineer") engineer = true;
                else if (id == "Medic") medic = true;
                else if (id == "AttackDog") dog = true;
                else if (QuariRen.Definitions.UnitDefinitions.TryGet(id, out QuariRen.Definitions.UnitDefinition d))
                {
                    if (d.Category == QuariRen.Definitions.UnitCategory.Vehicle) vehicle = true; else infantry = true;
                }
            }
            // Special names apply only when there are no regular units; preference is Engineer,
            // then Medic, then Dog, then Infantry when every id was unknown.
            if (!vehicle && !infantry)
            {
                string kind = engineer ? "Engineer" : medic ? "Medic" : dog ? "Dog" : "Infantry";
                // Example: Attack on {Engineer} gives ActionEngineer, Select on {Medic, AttackDog}
                // gives SelectMedic, and Attack on {AttackDog} gives AttackDog.
                return verb == "Attack" && (kind == "Engineer" || kind == "Medic") ? "Action" + kind : verb + kind;
            }
            // Any regular unit overrides the special types. Order on {Engineer, a Vehicle-category
            // unit} gives OrderVehicle, and Select on infantry only gives SelectInfantry.
            return verb + (vehicle ? "Vehicle" : "Infantry");
        }
    }
}
