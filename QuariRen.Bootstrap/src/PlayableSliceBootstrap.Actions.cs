/*
 * Turns player input into match actions and keeps the HUD that offers them in step with it. It
 * works in two modes: an online session (online) or a local match context (ctx). Most handlers
 * check online first and fall back to ctx, and return false or do nothing when neither applies.
 * UpdateActionBar rebuilds the action bar each frame between BeginFrame and EndFrame, and its
 * button callbacks arm targeting, toggle touch modes or run desktop intents. The rest of the file
 * covers the sandbox spawner, HUD visibility, the lobby diorama loop and the owned materials
 * behind map styles.
 */
using System;
using System.Collections.Generic;

using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Hosting;
using QuariRen.Input;
using QuariRen.Platform;
using QuariRen.Presentation;
using QuariRen.UI;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace QuariRen.Bootstrap
{
    public sealed partial class PlayableSliceBootstrap : MonoBehaviour, IVolumeSink
    {
        /// <summary>
        /// Uses the ability of the unit the first-person rig is possessing. A local host takes the
        /// request directly. Online, the possessed unit's definition is looked up in the current
        /// view and a UseUnitAbility command is sent for that one unit. If the rig is locked, the
        /// unit is missing or it has no ability, nothing is sent.
        /// </summary>
        private void UsePossessedAbility()
        {
            if (fpsCameraRig == null || !fpsCameraRig.IsPossessed || fpsCameraRig.IsInputLocked)
            {
                return;
            }

            // The local host path returns here so the command never goes to both targets.
            if (ctx != null && ctx.Host != null)
            {
                ctx.Host.TryUsePossessedAbility();
                return;
            }

            if (online == null)
            {
                return;
            }

            EntityKey key = fpsCameraRig.PossessedKey;
            ViewEntityDto u = FindEntity(currentView, key);
            UnitDefinition def;
            if (u == null || !UnitDefinitions.TryGet(u.DefinitionId, out def) || def == null || def.Ability == null)
            {
                return;
            }

            online.Session.Submit(
                CommandKind.UseUnitAbility,
                CommandPayload.UnitsAbility(new long[] { key.Id }, def.Ability.Name.ToString()));
        }

        /// <summary>
        /// Rebuilds every action bar button for this frame. Buttons are keyed by strings such as
        /// "ability:" plus the ability name, and only those passed to Use between BeginFrame and
        /// EndFrame are shown. ctx must be non-null, because c.Placement is dereferenced with no
        /// check.
        /// </summary>
        private void UpdateActionBar()
        {
            MatchContext c = ctx;
            ViewProjection v = currentView;
            bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            // Context mode decides whether generic fallback icons are shown. Without it, buttons
            // that have no resolved icon get none.
            bool context = actionBar.IsContextMode;
            actionBar.BeginFrame();

            BuildingDefinition arm;
            // A pending building placement takes priority over a pending target for the status
            // line and cancel button, so only one cancel button is added.
            if (c.Placement.IsArmed && BuildingDefinitions.TryGet(c.Placement.Armed, out arm) && arm != null)
            {
                actionBar.SetStatus((ro ? "Plasează " : "Place ") + arm.DisplayName + (touchLayout
                    ? ": " + LocaleAdapter.Get("placeTouchHint")
                    : (ro ? ": click pe teren · Esc anulează" : ": click the ground · Esc cancels")));
                actionBar.Use(ActionBar.Row.Abilities, "cancel:placement",
                    LocaleAdapter.Get("act_cancel"),
                    context ? HudIconSprites.Get("cancel") : null,
                    ActionBar.CancelColor, true, () => ctx?.Placement.Cancel());
            }
            else if (c.Target.IsArmed)
            {
                actionBar.SetStatus(ro ? "Alege ținta pe hartă" : "Choose a target on the map");
                actionBar.Use(ActionBar.Row.Abilities, "cancel:target",
                    LocaleAdapter.Get("act_cancel"),
                    context ? HudIconSprites.Get("cancel") : null,
                    ActionBar.CancelColor, true, () => ctx?.Target.Cancel());
            }
            else
            {
                actionBar.SetStatus(string.Empty);
            }

            if (v != null && v.OwnAbilities != null)
            {
                // One button per unlocked ability. Entries that are null, locked or unnamed are
                // skipped silently.
                foreach (ViewAbilityStatusDto s in v.OwnAbilities)
                {
                    if (s == null || !s.Unlocked || string.IsNullOrEmpty(s.Ability))
                    {
                        continue;
                    }

                    string ability = s.Ability;
                    string label = ability.ToUpperInvariant();
                    // Adds a countdown only while the ability is unavailable and ReadyAt is a
                    // finite time in the future. For example, ReadyAt 12.3 with ServerTime 10
                    // gives Math.Ceiling(2.3) = 3, so " 3s" is appended.
                    if (!s.Available && CoreLimits.Finite(s.ReadyAt) && s.ReadyAt > v.ServerTime)
                    {
                        label += " " + Math.Ceiling(s.ReadyAt - v.ServerTime) + "s";
                    }

                    // Ordinal comparison highlights the button only when the armed target is
                    // exactly this ability.
                    bool armed = c.Target.IsArmed
                        && string.Equals(c.Target.Ability, ability, StringComparison.Ordinal);

                    actionBar.Use(ActionBar.Row.Abilities, "ability:" + ability, label,
                        ResolveIcon("ability", ability) ?? (context ? HudIconSprites.Get("ability") : null),
                        armed ? ActionBar.ArmedColor
                            : (s.Available ? ActionBar.AvailableColor : ActionBar.DisabledColor),
                        s.Available,
                        () =>
                        {
                            MatchContext mc = ctx;
                            if (mc == null)
                            {
                                return;
                            }

                            // Cancelling placement before arming the target keeps the two pending
                            // modes exclusive, which is what HandleLongPress and
                            // HandleCancelIntent expect.
                            mc.Placement.Cancel();
                            mc.Target.Arm(ability);
                        });
                }
            }

            // Touch-only rows appear just after the touch controller has been bound (see
            // EnsureTouchBound). c.Host.HumanOwner picks out which selected units count as own.
            if (touchLayout && touch != null && touch.IsBound)
            {
                TouchActionContext tac = TouchActionContext.From(desktop.Selection.SelectedUnits, v, c.Host.HumanOwner);
                // With no own units selected, both armed touch modes are cleared, so a stale
                // attack-move or reverse can't apply to a later selection.
                if (!tac.HasOwnUnits)
                {
                    touch.AttackMoveArmed = false;
                    touch.ReverseArmed = false;
                }
                else
                {
                    TouchIntent("touch:stop", "act_stop", "stop", DesktopIntentKind.Stop);
                    bool amArmed = touch.AttackMoveArmed;
                    actionBar.Use(ActionBar.Row.Touch, "touch:atkmove",
                        LocaleAdapter.Get("act_attackMove"),
                        HudIconSprites.Get("attackmove"),
                        amArmed ? ActionBar.ArmedColor : ActionBar.AvailableColor, true,
                        () =>
                        {
                            // Attack-move and reverse are exclusive: arming one disarms the other,
                            // and either can be toggled off again.
                            touch.AttackMoveArmed = !touch.AttackMoveArmed;
                            if (touch.AttackMoveArmed)
                            {
                                touch.ReverseArmed = false;
                            }
                        });
                    if (tac.HasGroundVehicle)
                    {
                        bool revArmed = touch.ReverseArmed;
                        actionBar.Use(ActionBar.Row.Touch, "touch:reverse",
                            LocaleAdapter.Get("act_reverse"),
                            HudIconSprites.Get("reverse"),
                            revArmed ? ActionBar.ArmedColor : ActionBar.AvailableColor, true,
                            () =>
                            {
                                touch.ReverseArmed = !touch.ReverseArmed;
                                if (touch.ReverseArmed)
                                {
                                    touch.AttackMoveArmed = false;
                                }
                            });
                    }
                    else
                    {
                        // Reverse is cleared whenever the selection has no ground vehicle, because
                        // its button is not offered then.
                        touch.ReverseArmed = false;
                    }
                    TouchIntent("touch:scatter", "act_scatter", "scatter", DesktopIntentKind.Scatter);
                    TouchIntent("touch:stance", "act_stance", "stance", DesktopIntentKind.SetStance);
                }

                bool box = touch.BoxMode;
                actionBar.Use(ActionBar.Row.Camera, "touch:mode",
                    LocaleAdapter.Get(box ? "act_box" : "act_pan"),
                    HudIconSprites.Get(box ? "box" : "pan"),
                    box ? ActionBar.ArmedColor : ActionBar.AvailableColor, true,
                    () =>
                    {
                        // The IsBound check runs at click time, since the controller may have been
                        // unbound after the button was built.
                        if (touch.IsBound)
                        {
                            touch.SetBoxMode(!touch.BoxMode);
                        }
                    });
                // The two rotate buttons pass -45 and 45 to ApplyRotation, stepping the camera by
                // a fixed amount each way.
                actionBar.Use(ActionBar.Row.Camera, "touch:rotl",
                    LocaleAdapter.Get("act_rotLeft"),
                    HudIconSprites.Get("rotl"), ActionBar.AvailableColor, true,
                    () => rtsCamera.ApplyRotation(-45f));
                actionBar.Use(ActionBar.Row.Camera, "touch:rotr",
                    LocaleAdapter.Get("act_rotRight"),
                    HudIconSprites.Get("rotr"), ActionBar.AvailableColor, true,
                    () => rtsCamera.ApplyRotation(45f));
                CameraIntent("touch:home", "act_home", "home", DesktopIntentKind.FocusHome);
                CameraIntent("touch:alert", "act_alert", "alert", DesktopIntentKind.FocusLastAlert);
            }

            // Tells the bar whether the selection panel is open, so the bar can lay itself out
            // around it.
            actionBar.SetSelectionShown(selectionPanel != null && selectionPanel.IsPanelShown);
            actionBar.EndFrame();
        }

        /// <summary>
        /// Adds a Touch-row button that runs a desktop intent on the current selection.
        /// CameraIntent below does the same on the Camera row.
        /// </summary>
        private void TouchIntent(string key, string labelKey, string icon, DesktopIntentKind kind)
        {
            actionBar.Use(ActionBar.Row.Touch, key, LocaleAdapter.Get(labelKey),
                HudIconSprites.Get(icon), ActionBar.AvailableColor, true, () => desktop.Execute(kind));
        }

        private void CameraIntent(string key, string labelKey, string icon, DesktopIntentKind kind)
        {
            actionBar.Use(ActionBar.Row.Camera, key, LocaleAdapter.Get(labelKey),
                HudIconSprites.Get(icon), ActionBar.AvailableColor, true, () => desktop.Execute(kind));
        }

        private string SandboxUnitName()
        {
            UnitDefinition d = SandboxUnit();
            return d == null ? string.Empty : d.DisplayName;
        }

        /// <summary>
        /// Returns the sandbox unit chosen by sandboxUnitIndex and wraps the index into range
        /// first, or returns null when no definitions exist. The double modulo handles negative
        /// steps: index -1 with 4 units gives ((-1 % 4) + 4) % 4 = 3, and index 9 gives 1. The
        /// wrapped value is written back to the field.
        /// </summary>
        private UnitDefinition SandboxUnit()
        {
            IReadOnlyList<UnitDefinition> all = UnitDefinitions.All;
            if (all == null || all.Count == 0)
            {
                return null;
            }

            sandboxUnitIndex = ((sandboxUnitIndex % all.Count) + all.Count) % all.Count;
            return all[sandboxUnitIndex];
        }

        private void SandboxSpawnSelected(SandboxSpawnSide side)
        {
            UnitDefinition d = SandboxUnit();
            if (d != null)
            { SandboxSpawn(d.Id, side); }
        }

        /// <summary>
        /// Spawns sandboxCount units of unitType for the given side at the camera's ground target,
        /// with Y flattened to 0. It only works in a local match that has a sandbox. If nothing
        /// spawns, a toast with the sandbox's reason (when it gives one) is shown, with a duration
        /// argument of 3.
        /// </summary>
        private void SandboxSpawn(string unitType, SandboxSpawnSide side)
        {
            LocalSandboxControl sandbox = ctx?.Host.Sandbox;
            if (sandbox == null)
            {
                return;
            }

            Vector3 t = rtsCamera.GroundTarget;
            SandboxSpawnResult r = sandbox.TrySpawn(
                unitType, side, sandboxCount, new WorldPosition(t.x, 0d, t.z));
            if (r == null || r.Spawned == 0)
            {
                actionBar.ShowToast(LocaleAdapter.Get("unavailable")
                    + (r != null && !string.IsNullOrEmpty(r.Reason) ? " (" + r.Reason + ")" : string.Empty), 3f);
            }
        }

        /// <summary>
        /// Sends a command built by a HUD panel. An online session takes priority over the local
        /// action pipeline, and a null payload is dropped before either is reached.
        /// </summary>
        private void SubmitFromPanel(CommandKind kind, CommandPayload payload)
        {
            if (payload == null)
            {
                return;
            }

            if (online != null)
            {
                online.Session.Submit(kind, payload);
                return;
            }

            if (ctx == null)
            {
                return;
            }

            ctx.Actions.Submit(kind, payload);
        }

        /// <summary>
        /// Orders the selected units to move to a world position and returns whether the order was
        /// taken. Both paths send at most 30 unit ids, in selection order.
        /// </summary>
        private bool OrderSelectedMove(WorldPosition position)
        {
            MatchContext c = ctx;
            if (online != null)
            {
                if (!online.Session.InputReady || !position.IsFinite)
                {
                    return false;
                }

                // Online, the selected ids are sent without any ownership check here. Submit's
                // result becomes the return value.
                var ids = new List<long>();
                foreach (EntityKey k in desktop.Selection.SelectedUnits)
                {
                    if (ids.Count >= 30)
                    {
                        break;
                    }

                    ids.Add(k.Id);
                }

                return ids.Count > 0 && online.Session.Submit(
                    CommandKind.Move,
                    CommandPayload.UnitsAt(ids.ToArray(), position));
            }
            // The local path refuses orders outside the Running phase and for non-finite targets,
            // so a NaN position never reaches the command pipeline.
            if (c == null || currentView == null || !position.IsFinite || c.Host.Phase != MatchPhase.Running)
            {
                return false;
            }

            // Collects the keys of live units owned by the human player from the current view.
            // Selected keys that are not in this set, such as dead or enemy units, are then left
            // out of the order.
            ownUnitScratch.Clear();
            foreach (ViewEntityDto entity in currentView.Entities)
            {
                if (entity != null && entity.Kind == EntityKind.Unit && entity.IsAlive && entity.Owner == c.Host.HumanOwner)
                {
                    ownUnitScratch.Add(entity.Key);
                }
            }

            // idScratch and ownUnitScratch are reused fields, cleared before each use so that ids
            // from a previous order can't leak in.
            idScratch.Clear();
            System.Collections.ObjectModel.ReadOnlyCollection<EntityKey> selected = desktop.Selection.SelectedUnits;
            for (int i = 0; i < selected.Count && idScratch.Count < 30; i++)
            {
                if (ownUnitScratch.Contains(selected[i]))
                {
                    idScratch.Add(selected[i].Id);
                }
            }

            if (idScratch.Count == 0)
            {
                return false;
            }

            // The target's Y is forced to 0, so only the ground-plane X and Z of the clicked point
            // matter.
            CommandResult result = c.Actions.Submit(
                CommandKind.Move,
                CommandPayload.UnitsAt(
                    idScratch.ToArray(),
                    new WorldPosition(position.X, 0d, position.Z)));
            // Queued counts as success along with Accepted. Any other status reports the order as
            // not taken.
            return result.Status == CommandStatus.Accepted || result.Status == CommandStatus.Queued;
        }

        /// <summary>
        /// Handles a cancel key press by undoing the most specific active state, one per press. The
        /// order is: leave possession, then the online target, online placement, local target,
        /// local placement, and finally close settings or the score panel. Returns false when
        /// nothing was cancelled, so the caller can treat the press as unhandled.
        /// </summary>
        private bool HandleCancelIntent()
        {
            if (fpsCameraRig != null && fpsCameraRig.IsPossessed)
            {
                ExitPossession();
                return true;
            }

            if (online?.Target?.IsArmed == true)
            {
                online.Target.Cancel();
                return true;
            }

            if (online?.Placement?.IsArmed == true)
            {
                online.Placement.Cancel();
                return true;
            }

            MatchContext c = ctx;
            if (c != null && c.Target.IsArmed)
            {
                c.Target.Cancel();
                return true;
            }

            if (c != null && c.Placement.IsArmed)
            {
                c.Placement.Cancel();
                return true;
            }

            if (settingsPanel != null && settingsPanel.IsOpen)
            {
                // Closing settings through cancel also writes them out at once, so changes made in
                // the panel are saved right away.
                settingsPanel.SetOpen(false);
                settings.FlushNow();
                return true;
            }

            if (scorePanel != null && scorePanel.IsOpen)
            {
                scorePanel.SetOpen(false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the build toggle key. Online, it always opens the Construction tab and shows the
        /// HUD. Locally, pressing it again while on that tab with a placement armed cancels the
        /// placement instead. A null ctx returns false.
        /// </summary>
        private bool HandleToggleBuild()
        {
            if (online != null)
            {
                productionPanel.SelectTab(HudSidebarTab.Construction);
                hudVisible = true;
                SetHudVisible();
                return true;
            }

            MatchContext c = ctx;
            if (c == null)
            {
                return false;
            }

            if (productionPanel.ActiveTab == HudSidebarTab.Construction && c.Placement.IsArmed)
            {
                c.Placement.Cancel();
                return true;
            }

            productionPanel.SelectTab(HudSidebarTab.Construction);
            if (!hudVisible)
            {
                hudVisible = true;
                SetHudVisible();
            }

            return true;
        }

        /// <summary>
        /// A controller confirm acts like a long press only while a target or placement is armed in
        /// either mode. It returns true once routed, even if the fire or place then fails.
        /// </summary>
        private bool HandleControllerConfirm(Vector2 screenPosition)
        {
            if (online?.Target?.IsArmed == true || online?.Placement?.IsArmed == true
                || ctx?.Target?.IsArmed == true || ctx?.Placement?.IsArmed == true)
            {
                HandleLongPress(screenPosition);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies an armed action at a screen point. Targeting is checked before placement, and
        /// online takes priority over local. Returns false when nothing is armed or the action is
        /// rejected.
        /// </summary>
        private bool HandleLongPress(Vector2 screenPosition)
        {
            if (online != null)
            {
                if (online.Target?.IsArmed == true)
                {
                    return online.Target.FireAtScreen(screenPosition);
                }

                return online.Placement?.PlaceAtScreen(screenPosition) == true;
            }

            MatchContext c = ctx;
            if (c == null)
            {
                return false;
            }

            if (c.Target.IsArmed)
            {
                return c.Target.FireAtScreen(screenPosition);
            }

            return c.Placement.IsArmed && c.Placement.PlaceAtScreen(screenPosition);
        }

        /// <summary>
        /// Switches permanently to the touch layout the first time the primary touch is pressed.
        /// The touchLayout flag stops it from running again, and there is no path back to desktop
        /// layout here.
        /// </summary>
        private void SwitchToTouchLayoutOnFirstTouch()
        {
            if (touchLayout || actionBar == null)
            {
                return;
            }

            Touchscreen ts = Touchscreen.current;
            if (ts == null || !ts.primaryTouch.press.isPressed)
            {
                return;
            }

            touchLayout = true;
            ApplyTouchLayout(true);
            if (fpsTouchControls != null)
            {
                fpsTouchControls.SetTouchActive(true);
            }

            FpsHud hud;
            // The first-person HUD lives on the camera rig's GameObject, so its touch mode is set
            // only if that component exists.
            if (fpsCameraRig != null && fpsCameraRig.TryGetComponent(out hud))
            {
                hud.TouchMode = true;
            }
        }

        /// <summary>
        /// Binds touch input when the touchscreen appears after the match has already been bound.
        /// It needs a local ctx because the binding takes the local ingress actor, match uid and
        /// epoch. A controller that is already bound is left alone.
        /// </summary>
        private void EnsureTouchBound()
        {
            if (touch == null || !enableTouchWhenAvailable || touch.IsBound
                || Touchscreen.current == null || ctx == null)
            {
                return;
            }

            LocalCommandIngress ingress = ctx.Host.Ingress;
            touch.Bind(
                ingress.Actor,
                ingress.MatchUid,
                ingress.Epoch,
                entityView,
                rtsCamera,
                desktop,
                uiCapture);
            Debug.Log("[CC M3] Touch input bound (device registered after match bind).");
        }

        private EntityKey? SelectedOwnBuilding()
        {
            // The && binds tighter than ||, so this returns null when desktop is missing or
            // unbound, or when there is neither a local nor an online match.
            if (desktop == null || !desktop.IsBound || ctx == null && online == null)
            {
                return null;
            }

            EntityKey? key = desktop.Selection.SelectedBuilding;
            // The selected building is returned only if its MatchUid matches the active match's
            // stamp (local first, then online). A key left over from an earlier match is rejected.
            if (key == null || key.Value.MatchUid != (ctx != null ? ctx.Host.Stamp.MatchUid : online.Session.Descriptor.Stamp.MatchUid))
            {
                return null;
            }

            return key;
        }

        /// <summary>
        /// Reports whether a harvester is currently harvesting. Online, the current snapshot's
        /// harvester list is scanned linearly, and a key that isn't found gives false. Locally the
        /// host is asked directly.
        /// </summary>
        private bool IsOwnHarvesterHarvesting(EntityKey key)
        {
            if (online?.Session.Current != null)
            {
                foreach (HarvesterSnapshot entry in online.Session.Current.Harvesters)
                {
                    if (entry.Key.Equals(key))
                    {
                        return entry.IsHarvesting;
                    }
                }

                return false;
            }

            HarvesterSnapshot h;
            return ctx != null && ctx.Host.TryGetHarvester(key, out h) && h.IsHarvesting;
        }

        /// <summary>
        /// Returns cargo as a fraction of capacity. For example, cargo 300 with capacity 1200 gives
        /// 0.25. A capacity of 0 or less, or an unknown key, gives 0, which avoids dividing by
        /// zero.
        /// </summary>
        private float OwnHarvesterCargoFraction(EntityKey key)
        {
            HarvesterSnapshot entry;
            if (online?.Session.Current != null)
            {
                foreach (HarvesterSnapshot each in online.Session.Current.Harvesters)
                {
                    if (each.Key.Equals(key))
                    {
                        return each.Capacity > 0d ? (float)(each.Cargo / each.Capacity) : 0f;
                    }
                }

                return 0f;
            }

            return ctx != null && ctx.Host.TryGetHarvester(key, out entry) && entry.Capacity > 0d
                ? (float)(entry.Cargo / entry.Capacity)
                : 0f;
        }

        private void SetHudVisible()
        {
            // Settings launcher and fog follow match presence alone, while the other HUD panels
            // also need hudVisible. An online match falls back to MatchKind.Normal for the
            // mode-specific panels.
            bool inMatch = ctx != null || online != null;
            bool show = inMatch && hudVisible;
            settingsPanel.SetLauncherVisible(inMatch);
            MatchKind kind = ctx != null ? ctx.Host.Kind : MatchKind.Normal;
            economyHud.SetVisible(show);
            productionPanel.SetVisible(show);
            // The build panel also depends on the active sidebar tab, so it is updated through its
            // own method instead of with the show flag.
            UpdateBuildPanelVisibility();
            selectionPanel.SetVisible(show);
            minimap.SetVisible(show);
            fogView.SetVisible(inMatch);
            actionBar.SetVisible(show);
            trainingPanel.SetVisible(show && kind == MatchKind.Training);
            sandboxPanel.SetVisible(show && kind == MatchKind.Sandbox);
            // The blitz panel follows match presence alone, like fog, so hiding the HUD does not
            // hide it.
            blitzPanel.SetVisible(inMatch && kind == MatchKind.Blitz);
            // Hiding the HUD also closes an open score panel so it does not stay on screen by
            // itself.
            if (!show && scorePanel.IsOpen)
            {
                scorePanel.SetOpen(false);
            }
        }

        /// <summary>
        /// The build panel is shown only in a match, with the HUD visible and the Construction tab
        /// active. Without either panel it returns early.
        /// </summary>
        private void UpdateBuildPanelVisibility()
        {
            if (buildPanel == null || productionPanel == null)
            {
                return;
            }

            buildPanel.SetVisible((ctx != null || online != null)
                && hudVisible
                && productionPanel.ActiveTab == HudSidebarTab.Construction);
        }

        /// <summary>
        /// Adds and configures the lobby background scene, using the desert map style for its
        /// ground, and keeps its quality tier in step with render-quality changes. Any exception is
        /// logged and sets lobbyDioramaFailed, which turns off UpdateLobbyDiorama for the rest of
        /// the session.
        /// </summary>
        private void SetUpLobbyDiorama()
        {
            try
            {
                lobbyDiorama = gameObject.AddComponent<LobbyDiorama>();
                MapViewStyle preview = CreateMapStyle("desert");
                lobbyDiorama.Configure(
                    LobbyDioramaSet.Load(),
                    preview.GroundMaterialTemplate,
                    preview.GroundColor);
                lobbyDiorama.SetTier(renderQuality.Effective);
                renderQuality.TierChanged += tier =>
                {
                    // The handler checks lobbyDiorama because the subscription is never removed,
                    // so it can run after the diorama is gone.
                    if (lobbyDiorama != null)
                    {
                        lobbyDiorama.SetTier(tier);
                    }
                };
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                lobbyDioramaFailed = true;
            }
        }

        /// <summary>
        /// Runs the lobby scene each frame: picks the camera shot, switches the scene on or off as
        /// the lobby state changes, and ticks it while active. It uses unscaled time, so it keeps
        /// moving even when time scale is zero.
        /// </summary>
        private void UpdateLobbyDiorama()
        {
            if (lobbyDiorama == null || lobbyDioramaFailed || rtsCamera == null)
            {
                return;
            }

            try
            {
                // Marks the online session as presented once it has a first snapshot.
                if (online != null && !online.Presented && online.Session.Current != null)
                {
                    online.Presented = true;
                }

                bool joining = OnlineJoining;
                bool show = InLobby || joining;
                // The shot is chosen in priority order: Wide while joining or with the party panel
                // open, then Close with the sign-in panel open, and Orbit otherwise.
                lobbyDiorama.SetShot((joining || (partyPanel != null && partyPanel.IsOpen))
                    ? LobbyShot.Wide
                    : ((signInPanel != null && signInPanel.IsOpen) ? LobbyShot.Close : LobbyShot.Orbit));
                // Environment and camera changes happen only on a change of state, not every
                // frame. Turning the scene off releases the lobby hold and restores the normal
                // camera transform.
                if (show != lobbyDiorama.IsActive)
                {
                    lobbyDiorama.SetActive(show);
                    if (lobbyDiorama.IsActive)
                    {
                        environmentController?.SetBiome("desert");
                        environmentController?.SetLobbyHold(
                            true,
                            16f);
                    }
                    else
                    {
                        environmentController?.SetLobbyHold(
                            false,
                            16f);
                        rtsCamera.UpdateCameraTransform();
                    }
                }

                if (lobbyDiorama.IsActive)
                {
                    lobbyDiorama.Tick(rtsCamera.Camera, Time.unscaledDeltaTime);
                }
            }
            catch (Exception ex)
            {
                // After a failure the scene is torn down as far as possible and never retried.
                // Errors during that teardown are swallowed so they don't hide the first logged
                // exception.
                Debug.LogException(ex);
                lobbyDioramaFailed = true;
                try
                {
                    lobbyDiorama.SetActive(false);
                    environmentController?.SetLobbyHold(
                        false,
                        16f);
                    rtsCamera.UpdateCameraTransform();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a map view style for a biome. It starts from BiomeView's defaults, overrides
        /// ground (and for river, water) colours for the known biomes, and then makes an owned
        /// material for each role. A null or empty biome is treated as "temperate", and an unknown
        /// biome keeps the default colours. Materials come from RoleMaterial, so the match owns
        /// them.
        /// </summary>
        private MapViewStyle CreateMapStyle(string biome)
        {
            MapViewStyle style = BiomeView.CreateStyle(biome);
            string normalized = string.IsNullOrEmpty(biome) ? "temperate" : biome.Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "desert": style.GroundColor = new Color(0.529411793f, 0.458823532f, 0.380392164f, 1f); break;
                case "arctic": style.GroundColor = new Color(0.815686286f, 0.909803927f, 0.941176474f, 1f); break;
                case "temperate": style.GroundColor = new Color(0.266666681f, 0.290196091f, 0.211764708f, 1f); break;
                case "river":
                    style.GroundColor = new Color(0.266666681f, 0.298039228f, 0.211764708f, 1f);
                    style.WaterColor = new Color(0.141176477f, 0.352941185f, 0.529411793f, 0.9f);
                    break;
                case "wasteland": style.GroundColor = new Color(0.345098048f, 0.305882364f, 0.266666681f, 1f); break;
            }

            // The colour shift runs after the switch, so it also applies to default colours for
            // biomes not listed there.
            style.GroundColor = OffsetFromFeatureSwatch(style.GroundColor, normalized);
            style.GroundMaterialTemplate = RoleMaterial("Ground", style.GroundColor, groundMaterial);
            // The ground texture drops to 512 on WebGL or the Low quality tier, and is 1024
            // otherwise.
            style.GroundTextureResolution = Application.platform == RuntimePlatform.WebGLPlayer
                || RenderQualityController.CurrentTier == GraphicsQuality.Low
                ? 512
                : 1024;
            style.RockMaterialTemplate = RoleMaterial("Rock", style.RockColor, null);
            style.WaterMaterialTemplate = riverWaterMaterial != null
                ? RoleMaterial("Water", style.WaterColor, riverWaterMaterial)
                : RoleMaterial("Water", style.WaterColor, null);
            style.DecalMaterialTemplate = groundDecalMaterial;
            style.BridgeMaterialTemplate = RoleMaterial("Bridge", style.BridgeColor, null);
            style.ApronMaterialTemplate = RoleMaterial("Apron", style.ApronColor, null);
            style.ResourceMaterialTemplate = RoleMaterial("Resource", style.ResourceColor, null);
            style.RockPrefab = rockPrefab;
            // The palette comes from the serialized field first, then the map view's component,
            // and finally the shared instance.
            style.EnvironmentPalette = environmentPalette != null
                ? environmentPalette
                : mapView != null ? mapView.GetComponent<BiomeEnvironmentPalette>()
                    : BiomeEnvironmentPalette.Instance;
            style.CrystalPrefab = null;
            return style;
        }

        /// <summary>
        /// Adjusts a colour around its average channel value. Arctic and desert are returned
        /// unchanged (factors 1 and 1). Other biomes get 1.05 saturation and are then scaled by
        /// 0.95. For example, (0.6, 0.3, 0.3) has lum 0.4, so red becomes (0.4 + 0.2 × 1.05) × 0.95
        /// ≈ 0.58 and green becomes (0.4 − 0.1 × 1.05) × 0.95 ≈ 0.28. The result is clamped and
        /// fully opaque.
        /// </summary>
        private static Color OffsetFromFeatureSwatch(Color c, string biome)
        {
            float r = biome == "arctic" || biome == "desert" ? 1f : .95f;
            float sat = biome == "arctic" || biome == "desert" ? 1f : 1.05f;
            float lum = (c.r + c.g + c.b) / 3f;
            return new Color(Mathf.Clamp01((lum + (c.r - lum) * sat) * r),
                Mathf.Clamp01((lum + (c.g - lum) * sat) * r),
                Mathf.Clamp01((lum + (c.b - lum) * sat) * r),
                1f);
        }

        /// <summary>
        /// Creates a tinted material for one map role. It clones, in order, the given template,
        /// litTemplate or the URP Lit shader, and returns null if none is available. Each material
        /// is added to matchMaterials, so that list owns it and decides when it is destroyed.
        /// </summary>
        private Material RoleMaterial(string role, Color color, Material template = null)
        {
            Material material = null;
            MaterialRole profileRole = default;
            if (template != null)
            {
                material = new Material(template);
            }
            else if (litTemplate != null)
            {
                material = new Material(litTemplate);
            }
            else
            {
                Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
                if (urpLit != null)
                {
                    material = new Material(urpLit);
                }
            }

            if (material == null)
            {
                return null;
            }

            material.name = "M3" + role + " (owned)";
            // DontSave keeps these runtime-only materials from being written into a scene or
            // asset.
            material.hideFlags = HideFlags.DontSave;
            // Both colour property names are set so the tint works whether the shader uses
            // _BaseColor or _Color.
            if (material.HasProperty("_BaseColor")) { material.SetColor("_BaseColor", color); }
            if (material.HasProperty("_Color")) { material.SetColor("_Color", color); }
            // A known material profile for the role replaces the fixed smoothness fallback: 0.85
            // for Water and 0.2 for anything else.
            if (MaterialProfiles.TryRoleForMapStyle(role, out profileRole))
            {
                MaterialProfiles.Apply(material, profileRole);
            }
            else if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", role == "Water" ? .85f : .2f);
            }

            if (material.HasProperty("_SpecularHighlights"))
            {
                material.SetFloat("_SpecularHighlights", 1f);
            }

            matchMaterials.Add(material);
            return material;
        }

        /// <summary>
        /// Explicit IVolumeSink implementation. It forwards to the audio manager, and returns false
        /// when there isn't one.
        /// </summary>
        bool IVolumeSink.SetGroupVolumePerMille(AudioGroup group, int perMille)
        {
            return audioManager != null && audioManager.SetGroupVolumePerMille(group, perMille);
        }

        /// <summary>
        /// Saves settings and then the store. Each flush has its own try, so a failure in one is
        /// logged and does not stop the other.
        /// </summary>
        private void FlushStore()
        {
            try { settings?.FlushNow(); } catch (Exception ex) { Debug.LogException(ex); }
            try { store?.Flush(); } catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
