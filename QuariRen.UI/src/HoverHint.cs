using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// Picks the visible entity under the mouse (nearest on screen within its selection radius)
    /// and shows a tooltip: its name and what a click would do with the current selection. The
    /// hovered key also feeds the health bars. Nothing is picked while the pointer is over UI.
    /// </summary>
    public sealed class HoverHint : HudPanel
    {
        private DesktopActions desktop;
        private IVisibleEntityProvider entities;
        private IRtsCamera rtsCamera;
        private IUiCapture capture;
        private Text tip;

        public EntityKey? HoveredKey { get; private set; }

        protected override int SortingOrder { get { return 30; } }

        public void Bind(DesktopActions desktopActions, IVisibleEntityProvider visible, IRtsCamera camera, IUiCapture uiCapture)
        {
            desktop = desktopActions;
            entities = visible;
            rtsCamera = camera;
            capture = uiCapture;
        }

        protected override void Build()
        {
            tip = MenuKit.Label("Tip", Root, BodyFont, 12, MenuKit.TextColor, TextAnchor.LowerLeft);
            tip.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.85f);
            tip.gameObject.SetActive(false);
        }

        protected override void Refresh()
        {
            Mouse mouse = Mouse.current;
            IVisibleEntityView hovered = null;
            if (mouse != null && entities != null && rtsCamera != null)
            {
                Vector2 pointer = mouse.position.ReadValue();
                // A throwing capture check counts as over UI, like the other input gates.
                bool overUi;
                try { overUi = capture != null && capture.IsPointerOverUi(pointer); } catch { overUi = true; }
                if (!overUi) hovered = Pick(pointer);
                if (hovered != null) MenuKit.Place(tip.rectTransform, Vector2.zero, MenuKit.ToCanvas(pointer) + new Vector2(16f, 12f), new Vector2(260f, 60f));
            }
            HoveredKey = hovered != null ? hovered.Key : (EntityKey?)null;
            MenuKit.SetActive(tip, hovered != null);
            if (hovered != null) MenuKit.SetText(tip, TipFor(hovered));
        }

        /// <summary>The nearest entity whose projected selection radius contains the pointer.</summary>
        private IVisibleEntityView Pick(Vector2 pointer)
        {
            IVisibleEntityView best = null;
            float bestDistance = float.MaxValue;
            foreach (IVisibleEntityView entity in entities.GetVisibleEntities())
            {
                if (entity == null || !entity.IsAlive) continue;
                Vector2 centre, edge;
                if (!rtsCamera.TryWorldToScreen(entity.Position, out centre)) continue;
                WorldPosition side = new WorldPosition(entity.Position.X + entity.SelectionRadius, entity.Position.Y, entity.Position.Z);
                float radius = rtsCamera.TryWorldToScreen(side, out edge) ? Mathf.Max(12f, (edge - centre).magnitude) : 12f;
                float distance = (pointer - centre).magnitude;
                if (distance <= radius && distance < bestDistance) { best = entity; bestDistance = distance; }
            }
            return best;
        }

        private string TipFor(IVisibleEntityView entity)
        {
            string name = SelectionPanel.NameOf(entity.DefinitionId);
            InputIdentity identity = desktop != null ? desktop.Identity : null;
            bool ownUnitsSelected = desktop != null && desktop.Selection.SelectedUnits.Count > 0;
            // A neutral derrick can be captured; an enemy can be attacked by the selected units.
            if (entity.Owner == 0L)
            {
                BuildingDefinition derrick;
                if (BuildingDefinitions.TryGet(entity.DefinitionId, out derrick) && derrick != null && derrick.NeutralIncome.HasValue)
                    return name + "  [" + LocaleAdapter.Get("captureHint") + "]\n" + LocaleAdapter.Format("incomeLine", EconomyHud.Whole(derrick.NeutralIncome.Value));
                return name;
            }
            if (identity != null && entity.Team != identity.Team && ownUnitsSelected) return name + "\n" + LocaleAdapter.Get("attackHint");
            return name;
        }
    }
}
