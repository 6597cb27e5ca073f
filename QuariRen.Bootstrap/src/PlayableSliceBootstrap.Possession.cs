/*
 * Runs the per-frame match work for training and sandbox modes, keeps the HUD panels in step with
 * placement and selection, maps hotkeys, and drives first-person possession of a single selected
 * unit. Possession works against either a local match host (ctx) or an online session (online).
 * The local path begins possession on the host at once, while the online path sends a request that
 * UpdateOnlinePossession later accepts, refuses or times out from server snapshots. BindRig points
 * the camera rig's callbacks back at this class and disables the controller, and ExitPossession
 * undoes both. UpdatePossessionState then polls the local host each frame, and
 * UpdateOnlinePossession polls the online session.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using QuariRen.Core;
using QuariRen.Hosting;
using QuariRen.Platform;
using QuariRen.Definitions;
using QuariRen.Input;
using QuariRen.Networking;
using QuariRen.Presentation;
using QuariRen.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace QuariRen.Bootstrap
{
    public sealed partial class PlayableSliceBootstrap : MonoBehaviour, IVolumeSink
    {
        private void UpdateModes()
        {
            // ctx and its Host are used without a null check, so this must only run while a match
            // context with a host exists.
            MatchContext c = ctx;
            // Skirmish has no mode work.
            if (c.Host.Kind == MatchKind.Training)
            {
                LocalTrainingControl training = c.Host.Training;
                // A missing or no-longer-current training control clears the beacon and skips
                // everything else this frame, including the completion and retire checks.
                if (training == null || !training.IsCurrent)
                {
                    markers.SetBeacon(null);
                    return;
                }
                TrainingSnapshot snap = null;
                // Any exception from Snapshot is treated as no snapshot. The report is then
                // skipped and BeaconFor returns no beacon, but the completion and retire checks
                // below still run.
                try { snap = training.Snapshot(); } catch { snap = null; }
                // Report the marked unit's selection exactly once per attempt.
                if (snap != null && !snap.Completed && snap.CurrentStep == 1
                    && snap.MarkedUnit.IsValid)
                {
                    ReadOnlyCollection<EntityKey> selected = desktop.Selection.SelectedUnits;
                    // The marker is the run id, a '#', then the attempt number, so run 7 attempt 2
                    // gives "7#2". A new attempt changes the marker, which allows one fresh report
                    // for that attempt.
                    string marker = snap.RunId + "#" + snap.Attempt;
                    if (!string.Equals(marker, c.ReportedSelection, StringComparison.Ordinal))
                    {
                        // A report is sent only when the marked unit is among the current
                        // selection. The scan stops at the first match.
                        for (int i = 0; i < selected.Count; i++)
                        {
                            if (selected[i].Equals(snap.MarkedUnit))
                            {
                                // The marker is set only when the core accepted the
                                // report - a refused report leaves it unset so the next
                                // frame retries.
                                if (training.ReportSelection(snap.RunId, snap.Attempt, snap.MarkedUnit))
                                {
                                    c.ReportedSelection = marker;
                                }
                                break;
                            }
                        }
                    }
                }
                // The beacon is refreshed every frame, whether or not a report was sent.
                markers.SetBeacon(BeaconFor(training, snap));
                // The TrainingCompletionTaken flag ensures the award flow and the win cue run once
                // per context, even if TryTakeCompletion would succeed again.
                if (!c.TrainingCompletionTaken && training.TryTakeCompletion())
                {
                    c.TrainingCompletionTaken = true;
                    c.TrainingResult = AwardFlow.TrainingCompleted(c.Host, store, true);
                    audioManager.PlayCue("YouWin");
                }
                if (training.IsRetireDue)
                {
                    // A result computed at completion is reused. If retirement arrives without a
                    // completion, a result is computed here with false instead.
                    lastResult = c.TrainingResult ?? AwardFlow.TrainingCompleted(c.Host, store, false);
                    ShowResultAndEnd();
                }
                return;
            }
            if (c.Host.Kind == MatchKind.Sandbox)
            {
                LocalSandboxControl sandbox = c.Host.Sandbox;
                if (sandbox != null && sandbox.RetireRequired)
                {
                    // Retirement leaves for the lobby before the counts are pushed, so a retiring
                    // sandbox gets no panel update.
                    OnLobbyReturn();
                    return;
                }
                if (sandbox != null)
                {
                    // The counts are passed as lambdas that re-read ctx on each call, so they
                    // follow live values and fall back to 0 once the context or sandbox is gone.
                    // The limits are read once, here.
                    sandboxPanel.SetCounts(() => ctx?.Host.Sandbox?.UnitCount ?? 0,
                        () => ctx?.Host.Sandbox?.BuildingCount ?? 0,
                        sandbox.UnitLimit, sandbox.BuildingLimit);
                }
            }
        }

        /// <summary>
        /// Maps the current training step to an anchor: step 1 gives Squad, 2 gives Target and 6
        /// gives Outpost. Every other step, a null or completed snapshot, and a throwing or null
        /// Anchors call all give no beacon.
        /// </summary>
        private static WorldPosition? BeaconFor(LocalTrainingControl training, TrainingSnapshot snap)
        {
            if (snap == null || snap.Completed)
            {
                return null;
            }
            TrainingAnchors anchors;
            try { anchors = training.Anchors(); } catch { return null; }
            if (anchors == null)
            {
                return null;
            }
            switch (snap.CurrentStep)
            {
                case 1:
                    return anchors.Squad;
                case 2:
                    return anchors.Target;
                case 6:
                    return anchors.Outpost;
                default:
                    return null;
            }
        }

        /// <summary>Coordinates the world HUD with live screen space.</summary>
        private void UpdateHudCoordination()
        {
            MatchContext c = ctx;
            // Measure, then pass the inset down.
            float inset = productionPanel.ContentTopInset;
            // The build panel's inset is pushed only when it moves outside Mathf.Approximately
            // tolerance of the cached value, so an unchanged layout does no work.
            if (!Mathf.Approximately(inset, lastTopInset))
            {
                lastTopInset = inset;
                buildPanel.SetTopInset(inset);
            }
            // Show the placement panel only when the armed definition truly changed.
            string armed = c.Placement.Armed;
            // The ordinal comparison treats two nulls as equal, so disarming (Armed becoming null)
            // is pushed exactly once as well.
            if (!string.Equals(armed, lastPlacementShown, StringComparison.Ordinal))
            {
                lastPlacementShown = armed;
                buildPanel.SetPlacementActive(armed);
            }
            // Bind the selected building; its key drives the rebind.
            HudSelectedBuildingView building = c.SelectedBuilding.Get();
            // This runs every frame. With no selected building it passes a null id and key 0, and
            // the production panel decides whether to rebind.
            productionPanel.NotifySelectedBuilding(building?.DefinitionId, building != null ? building.Key.Id : 0);
            // Build mode shows while either a placement or a target is armed.
            selectionPanel.SetBuildModeActive(c.Placement.IsArmed || c.Target.IsArmed);
        }

        /// <summary>
        /// Desktop combat hotkeys. The guard is the shared UI-capture seam:
        /// hotkeys must not fire while typing into a field.
        /// </summary>
        private void HandleHotkeys()
        {
            Keyboard keyboard = Keyboard.current;
            // While the keyboard is captured, no hotkey fires at all, including the gamepad ones
            // below.
            bool keyboardCaptured = uiCapture != null && uiCapture.IsKeyboardCaptured;
            // While possessed input is locked, only the O settings toggle still works.
            bool ownsInputAway = fpsCameraRig != null && fpsCameraRig.IsPossessed && fpsCameraRig.IsInputLocked;
            if (!keyboardCaptured && keyboard != null)
            {
                // O toggles settings whether or not a unit is possessed.
                if (keyboard.oKey.wasPressedThisFrame)
                {
                    settingsPanel.Toggle();
                }
                if (!ownsInputAway && keyboard.iKey.wasPressedThisFrame)
                {
                    TogglePossession();
                }
                if (!ownsInputAway && keyboard.escapeKey.wasPressedThisFrame && fpsCameraRig != null
                    && fpsCameraRig.IsPossessed)
                {
                    ExitPossession();
                }
                // Left Shift triggers the possessed unit's ability only while a unit is possessed.
                if (!ownsInputAway && keyboard.leftShiftKey.wasPressedThisFrame && fpsCameraRig != null
                    && fpsCameraRig.IsPossessed)
                {
                    UsePossessedAbility();
                }
            }
            Gamepad gamepad = Gamepad.current;
            if (!keyboardCaptured && gamepad != null)
            {
                // On the gamepad, the north button toggles possession like I, and the east button
                // exits like Escape.
                if (!ownsInputAway && gamepad.buttonNorth.wasPressedThisFrame)
                {
                    TogglePossession();
                }
                if (!ownsInputAway && gamepad.buttonEast.wasPressedThisFrame && fpsCameraRig != null
                    && fpsCameraRig.IsPossessed)
                {
                    ExitPossession();
                }
            }
        }

        /// <summary>
        /// Toggles first-person possession. Ignored without exactly one unit selected.
        /// </summary>
        private void TogglePossession()
        {
            // If a unit is already possessed, the toggle exits instead of switching units.
            if (fpsCameraRig != null && fpsCameraRig.IsPossessed)
            {
                ExitPossession();
                return;
            }
            // Zero or several selected units leave possession unchanged.
            if (desktop != null && desktop.Selection != null && desktop.Selection.SelectedUnits.Count == 1)
            {
                StartPossession(desktop.Selection.SelectedUnits[0]);
            }
        }

        private void StartPossession(EntityKey key)
        {
            MatchContext match = ctx;
            // With no local context but an online session, the request goes to the server, and
            // binding waits for UpdateOnlinePossession.
            if (match == null && online != null)
            {
                RequestOnlinePossession(key);
                return;
            }
            if (match == null || match.Host == null)
            {
                return;
            }
            PossessionRefusal refusal = default;
            // A refused request is logged with its refusal reason, and nothing is bound.
            if (!match.Host.TryBeginPossession(key, out refusal))
            {
                Debug.LogWarning("[Possession] Cannot possess unit " + key + ": " + refusal);
                return;
            }
            // If the unit has no visual root, the host possession just begun is ended again, so
            // the host is never left possessing a unit the rig is not bound to.
            if (entityView == null || !entityView.TryGetVisualRoot(key, out GameObject root) || root == null)
            {
                match.Host.TryEndPossession(out _);
                return;
            }
            // The return value is ignored, so a unit without a turret passes whatever the out
            // value holds on to BindRig.
            entityView.TryGetTurretTransform(key, out Transform turret);
            // A unit whose state cannot be read is also released on the host before anything is
            // bound.
            if (!match.Host.TryGetEntityState(key, out EntityState state))
            {
                match.Host.TryEndPossession(out _);
                return;
            }
            // The display name falls back from the definition's DisplayName to the definition id,
            // which also covers unknown definitions.
            string display = UnitDefinitions.TryGet(state.DefinitionId, out UnitDefinition def) && def != null
                ? def.DisplayName ?? state.DefinitionId
                : state.DefinitionId;
            BindRig(key, root, turret, state.DefinitionId, display, state.HitPoints, state.MaxHitPoints);
        }

        private void BindRig(
            EntityKey key,
            GameObject visualRootGo,
            Transform turret,
            string definitionId,
            string displayName,
            double hitPoints,
            double maxHitPoints)
        {
            // The callbacks are assigned before BindPossession. Input goes to
            // HandlePossessionInput, turret pose to ResolvePossessedTurret, aiming to
            // ResolveFpsAimTarget, and sprint to UsePossessedAbility.
            if (fpsCameraRig != null)
            {
                if (fpsTouchControls != null)
                {
                    // Touch controls are enabled only when the touch layout is in use; otherwise
                    // SetTouchActive receives false.
                    fpsTouchControls.SetTouchActive(touchLayout);
                    fpsTouchControls.enabled = true;
                }
                fpsCameraRig.BindAudio(audioManager);
                fpsCameraRig.OnInputSampled = HandlePossessionInput;
                fpsCameraRig.TurretResolver = ResolvePossessedTurret;
                fpsCameraRig.TargetResolver = ResolveFpsAimTarget;
                fpsCameraRig.OnSprintRequested = UsePossessedAbility;
                fpsCameraRig.BindPossession(key, visualRootGo.transform, definitionId, displayName,
                    hitPoints, maxHitPoints, turret);
                if (controller != null)
                {
                    // The controller stays disabled for the whole possession, and ExitPossession
                    // re-enables it.
                    controller.enabled = false;
                }
                if (fpsCameraRig.TryGetComponent(out FpsHud hud))
                {
                    // An exit from the HUD goes through RequestExitPossession, which respects the
                    // input lock, rather than calling ExitPossession directly.
                    hud.OnExitRequested = RequestExitPossession;
                    hud.OnSprintRequested = UsePossessedAbility;
                    hud.TouchMode = touchLayout;
                }
            }
        }

        private void RequestOnlinePossession(EntityKey key)
        {
            OnlinePlayableSession session = online?.Session;
            // Only one request can be pending at a time, and nothing is sent while a unit is
            // already possessed or there is no rig.
            if (session == null || fpsCameraRig == null || pendingOnlinePossession.HasValue || fpsCameraRig.IsPossessed)
            {
                return;
            }
            // The refusal serial is captured before sending, so only a refusal newer than this
            // request can cancel it in UpdateOnlinePossession.
            onlineRefusalSerialSeen = session.Current?.Possession?.RefusalSerial ?? 0L;
            // If the session declines to send, a toast is shown and no request is recorded as
            // pending.
            if (!session.RequestPossession(key.Id))
            {
                actionBar?.ShowToast(LocaleAdapter.Get("unavailable"), 3f);
                return;
            }
            pendingOnlinePossession = key;
            // The deadline is three seconds of unscaled time, so a changed time scale does not
            // stretch or shrink it.
            pendingOnlinePossessionUntil = Time.unscaledTimeAsDouble + 3d;
        }

        /// <summary>
        /// A linear search that skips null entries and returns the first entity whose key matches.
        /// A null view or entity list gives null.
        /// </summary>
        private static ViewEntityDto FindEntity(ViewProjection view, EntityKey key)
        {
            if (view?.Entities == null)
            {
                return null;
            }
            for (int index = 0; index < view.Entities.Count; index++)
            {
                if (view.Entities[index] != null && view.Entities[index].Key.Equals(key))
                {
                    return view.Entities[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the unit definition's Hp, or 100 when the entity is null or its definition is
        /// unknown. Online views carry only a health fraction, so callers multiply: Hp 250 at
        /// fraction 0.4 gives 100 hit points.
        /// </summary>
        private static double OnlineMaxHp(ViewEntityDto entity)
        {
            return entity != null && UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition unit)
                && unit != null ? unit.Hp : 100d;
        }

        private void UpdateOnlinePossession(OnlineGameSnapshot snapshot, bool newRevision)
        {
            if (snapshot == null)
            {
                return;
            }
            // A snapshot without possession data counts as the None state, which callers here
            // treat as no unit possessed.
            OnlinePossessionState possession = snapshot.Possession ?? OnlinePossessionState.None;
            if (pendingOnlinePossession.HasValue)
            {
                EntityKey pending = pendingOnlinePossession.Value;
                // A pending request is resolved in order: accepted when the server's possessed
                // unit id matches it, refused when a newer refusal serial appears, or timed out
                // once the deadline passes.
                if (possession.UnitId == pending.Id)
                {
                    pendingOnlinePossession = null;
                    ViewEntityDto entity = FindEntity(snapshot.View, pending);
                    if (entity == null || !entity.IsAlive || entityView == null
                        || !entityView.TryGetVisualRoot(pending, out GameObject visualRoot)
                        || visualRoot == null)
                    {
                        // The server accepted the unit, but the unit cannot be shown locally
                        // because it is missing, dead or has no visual root. It is released on the
                        // server.
                        online?.Session.ReleasePossession();
                    }
                    else
                    {
                        entityView.TryGetTurretTransform(pending, out Transform turret);
                        string name = UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition unit)
                            && unit != null ? unit.DisplayName ?? entity.DefinitionId : entity.DefinitionId;
                        double maxHp = OnlineMaxHp(entity);
                        // Hit points are rebuilt from the health fraction, since the online entity
                        // carries no absolute value.
                        BindRig(pending, visualRoot, turret, entity.DefinitionId, name,
                            maxHp * entity.HealthFraction, maxHp);
                    }
                }
                else if (possession.RefusalSerial > onlineRefusalSerialSeen)
                {
                    pendingOnlinePossession = null;
                    // Recording the new serial keeps the same refusal from being counted twice.
                    onlineRefusalSerialSeen = possession.RefusalSerial;
                    actionBar?.ShowToast(LocaleAdapter.Get("unavailable"), 3f);
                }
                else if (Time.unscaledTimeAsDouble > pendingOnlinePossessionUntil)
                {
                    pendingOnlinePossession = null;
                    // On a timeout the possession is also released on the server, and then the
                    // player is told it was unavailable.
                    online?.Session.ReleasePossession();
                    actionBar?.ShowToast(LocaleAdapter.Get("unavailable"), 3f);
                }
            }
            if (fpsCameraRig == null || !fpsCameraRig.IsPossessed)
            {
                double now = Time.unscaledTimeAsDouble;
                // While nothing is possessed locally and no request is pending, a unit the server
                // still lists as possessed is released. This happens at most once per second, and
                // only once the session reports InputReady.
                if (!pendingOnlinePossession.HasValue && possession.UnitId != 0L
                    && now >= nextOnlineReleaseAt && online != null && online.Session.InputReady)
                {
                    nextOnlineReleaseAt = now + 1d;
                    online.Session.ReleasePossession();
                }
                return;
            }
            if (fpsTouchControls != null && touchLayout && !fpsTouchControls.IsActive)
            {
                // Touch controls are turned back on each frame if the touch layout is in use and
                // they are inactive.
                fpsTouchControls.SetTouchActive(true);
            }
            EntityKey possessed = fpsCameraRig.PossessedKey;
            ViewEntityDto entity2 = FindEntity(snapshot.View, possessed);
            // A missing or dead unit runs the death transition: it begins once, waits while the
            // rig is dying, and exits once the transition finishes.
            if (entity2 == null || !entity2.IsAlive)
            {
                if (fpsCameraRig.IsDying)
                {
                    return;
                }
                if (fpsCameraRig.DeathFinished)
                {
                    ExitPossession();
                    return;
                }
                fpsCameraRig.BeginDeathTransition();
                return;
            }
            if (possession.UnitId != possessed.Id)
            {
                // The server no longer reports this unit as possessed.
                ExitPossession();
                return;
            }
            // Telemetry uses the same display-name fallback as binding, with hit points derived
            // from the health fraction.
            double maxHealth = OnlineMaxHp(entity2);
            string display = UnitDefinitions.TryGet(entity2.DefinitionId, out UnitDefinition possessedUnit)
                && possessedUnit != null ? possessedUnit.DisplayName ?? entity2.DefinitionId : entity2.DefinitionId;
            fpsCameraRig.UpdateTelemetry(display, maxHealth * entity2.HealthFraction, maxHealth);
            if (fpsCameraRig.TryGetComponent(out FpsHud hud))
            {
                bool hasAbility = possessedUnit != null && possessedUnit.Ability != null;
                // Remaining times are measured from the snapshot's server time and clamped at
                // zero, so ReadyAt 12.5 at ServerTime 10 gives 2.5 seconds. If several ability
                // entries match the unit, the last one wins.
                double active = 0d, ready = 0d, now = snapshot.View.ServerTime;
                if (hasAbility && snapshot.View.OwnUnitAbilities != null)
                {
                    foreach (ViewUnitAbilityDto ability in snapshot.View.OwnUnitAbilities)
                    {
                        if (ability != null && ability.Unit.Equals(possessed))
                        {
                            active = Math.Max(0d, ability.ActiveUntil - now);
                            ready = Math.Max(0d, ability.ReadyAt - now);
                        }
                    }
                }
                // The label is "Turbo" only for a TurboEscape ability; every other ability, and no
                // ability, shows "Sprint".
                hud.SetAbility(hasAbility, hasAbility && possessedUnit.Ability.Name == UnitAbilityKind.TurboEscape
                    ? "Turbo" : "Sprint", active, ready);
            }
            // Feedback and awareness run only for a new revision, so a repeated snapshot does not
            // replay its readouts.
            if (newRevision)
            {
                PresentPossessionFeedback(snapshot.View);
                PresentPossessionAwareness(snapshot.View);
            }
        }

        /// <summary>
        /// Picks the nearest enemy whose aim point lies close to the ray. It skips dead units,
        /// units with the local owner, and same-team units when a positive team is known. With
        /// neither a host nor a session, the owner and team are -1, and the team filter is off.
        /// </summary>
        private (bool Found, EntityKey Target, Vector3 Point) ResolveFpsAimTarget(Ray ray)
        {
            if (currentView == null || currentView.Entities == null)
            {
                return (false, default(EntityKey), Vector3.zero);
            }
            ReadOnlyCollection<ViewEntityDto> entities = currentView.Entities;
            float best = float.MaxValue;
            EntityKey target = default(EntityKey);
            Vector3 point = Vector3.zero;
            bool found = false;
            long localOwner = ctx != null && ctx.Host != null ? ctx.Host.HumanOwner
                : online != null ? online.Session.OwnOwner : -1;
            int localTeam = ctx != null && ctx.Host != null ? ctx.Host.HumanTeam
                : online?.Binding != null ? online.Binding.ViewerTeam : -1;
            // Aim at torso height, one metre above the entity's position.
            for (int index = 0; index < entities.Count; index++)
            {
                ViewEntityDto entity = entities[index];
                if (!entity.IsAlive || entity.Owner == localOwner || localTeam > 0 && entity.Team == localTeam)
                {
                    continue;
                }
                Vector3 centre = new Vector3((float)entity.Position.X, (float)entity.Position.Y + 1f, (float)entity.Position.Z);
                // Unity normalises a Ray's direction, so along is the distance in metres from the
                // ray origin to the entity's closest point on the ray.
                float along = Vector3.Dot(centre - ray.origin, ray.direction);
                // Targets closer than 0.5 m or farther than 85 m along the ray are ignored.
                if (along <= 0.5f || along > 85f)
                {
                    continue;
                }
                // This is the squared distance between the aim point and the ray at that depth. A
                // ground unit 20 m out with a 1.2 m miss gives 1.44, which is under 1.6² = 2.56,
                // so it counts as a hit.
                float miss = (ray.origin + ray.direction * along - centre).sqrMagnitude;
                // Aircraft get a wider hit radius than ground units.
                float radius = UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition entityUnit) && entityUnit.IsAir == true ? 3.5f : 1.6f;
                // Among hits, the smallest along wins, so the nearest target along the ray is
                // chosen.
                if (miss > radius * radius || along >= best)
                {
                    continue;
                }
                best = along;
                target = entity.Key;
                point = centre;
                found = true;
            }
            return (found, target, point);
        }

        private void HandlePossessionInput(
            EntityKey unit,
            long seq,
            float moveX,
            float moveZ,
            float yawRadians,
            float pitchRadians,
            bool fire,
            bool semiAuto)
        {
            // The local host takes precedence and receives the unit key and sequence number. The
            // online session receives only the movement, aim and fire values.
            if (ctx != null && ctx.Host != null)
            {
                ctx.Host.SubmitPossessionInput(new PossessionInput(unit, seq, moveX, moveZ,
                    yawRadians, pitchRadians, fire, semiAuto));
            }
            else if (online != null)
            {
                online.Session.SubmitPossessionInput(moveX, moveZ, yawRadians, pitchRadians, fire, semiAuto);
            }
        }

        private void PresentPossessionFeedback(ViewProjection view)
        {
            if (fpsCameraRig == null || !fpsCameraRig.IsPossessed || view == null)
            {
                return;
            }
            // Readouts are filtered to the possessed unit before the shots, hits and kills are
            // counted.
            FpsShotFeedback feedback = FpsShotFeedback.Collect(view.Readouts, fpsCameraRig.PossessedKey);
            if (feedback.Shots > 0)
            {
                Vector3? muzzle = null;
                if (feedback.LastShotPosition.HasValue)
                {
                    WorldPosition position = feedback.LastShotPosition.Value;
                    // The impact point is normally one metre above the last shot position. For an
                    // air target in a local match, the target's render height is used instead;
                    // online matches have no ctx and always use the one-metre height.
                    double impactY = position.Y + 1d;
                    if (feedback.LastShotTarget.HasValue && ctx != null && ctx.Host != null
                        && ctx.Host.TryGetRenderHeight(feedback.LastShotTarget.Value, out double targetY)
                        && ctx.Host.TryGetEntityState(feedback.LastShotTarget.Value, out EntityState target)
                        && UnitDefinitions.TryGet(target.DefinitionId, out UnitDefinition targetUnit) && targetUnit.IsAir == true)
                    {
                        impactY = targetY;
                    }
                    muzzle = new Vector3((float)position.X, (float)impactY, (float)position.Z);
                }
                // The rig is notified whenever shots were fired, even if no position was reported
                // and the muzzle is null.
                fpsCameraRig.NotifyHostShot(feedback.Shots, muzzle);
            }
            if (fpsCameraRig.TryGetComponent(out FpsHud hud))
            {
                // A kill shows the kill hitmarker, and a plain hit shows the normal one. A kill
                // takes priority when both occur.
                if (feedback.Kills > 0)
                {
                    hud.ShowHitmarker(true);
                }
                else if (feedback.Hits > 0)
                {
                    hud.ShowHitmarker(false);
                }
            }
        }

        private void PresentPossessionAwareness(ViewProjection view)
        {
            if (fpsCameraRig == null || !fpsCameraRig.IsPossessed || view == null
                || !fpsCameraRig.TryGetComponent(out FpsHud hud))
            {
                return;
            }
            EntityKey possessed = fpsCameraRig.PossessedKey;
            Vector3 position = fpsCameraRig.PossessedPosition;
            // The possessed unit's position is flattened to height zero for the radar.
            WorldPosition self = new WorldPosition(position.x, 0d, position.z);
            // The home position feeds the radar when the desktop has one.
            Vector3? rtsHome = desktop != null && desktop.TryGetHomePosition(out WorldPosition home)
                ? new Vector3((float)home.X, 0f, (float)home.Z) : (Vector3?)null;
            // With neither a host nor a session, the local owner here is 0 rather than the -1 used
            // for aiming.
            long localOwner = ctx != null && ctx.Host != null ? ctx.Host.HumanOwner
                : online != null ? online.Session.OwnOwner : 0L;
            hud.SetRadar(view.Entities, self, localOwner, possessed, rtsHome);
            if (view.Readouts == null)
            {
                return;
            }
            for (int index = 0; index < view.Readouts.Count; index++)
            {
                ProjectedReadoutDto readout = view.Readouts[index];
                // Only hit readouts against the possessed unit with positive damage and a
                // resolvable source show a damage direction, and each one shows its own indicator.
                if (readout == null || readout.Kind != CombatReadoutKind.Hit
                    || !readout.Target.HasValue || !readout.Target.Value.Equals(possessed)
                    || readout.Damage <= 0d || !TryDamageSource(view, readout, out Vector3 source))
                {
                    continue;
                }
                hud.ShowDamageFrom(FpsHud.DamageAngleDegrees(fpsCameraRig.CameraForward, source - position));
            }
        }

        /// <summary>
        /// Prefers the readout's own origin, then the attacker entity's position in the view, both
        /// flattened to height zero. It returns false when neither is available.
        /// </summary>
        private static bool TryDamageSource(ViewProjection view, ProjectedReadoutDto readout, out Vector3 source)
        {
            source = default(Vector3);
            if (readout.Origin.HasValue && readout.Origin.Value.IsFinite)
            {
                WorldPosition origin = readout.Origin.Value;
                source = new Vector3((float)origin.X, 0f, (float)origin.Z);
                return true;
            }
            if (!readout.Attacker.HasValue)
            {
                return false;
            }
            for (int index = 0; index < view.Entities.Count; index++)
            {
                ViewEntityDto entity = view.Entities[index];
                if (entity != null && entity.Key.Equals(readout.Attacker.Value) && entity.Position.IsFinite)
                {
                    source = new Vector3((float)entity.Position.X, 0f, (float)entity.Position.Z);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns raw radians for the rig. The online path needs a turret and a nonzero unit id
        /// but does not check which unit it is; the local path asks the host.
        /// </summary>
        private (bool Valid, float AimYawRadians, float PitchRadians) ResolvePossessedTurret()
        {
            LocalMatchHost host = ctx != null ? ctx.Host : null;
            if (host == null)
            {
                OnlinePossessionState onlineState = online?.Session.Current?.Possession;
                if (onlineState == null || !onlineState.HasTurret || onlineState.UnitId == 0L)
                {
                    return (false, 0f, 0f);
                }
                return (true, (float)onlineState.TurretYaw, (float)onlineState.TurretPitch);
            }
            EntityKey key;
            if (!host.TryGetPossessedTurret(out key, out double yawRadians, out double pitchRadians))
            {
                return (false, 0f, 0f);
            }
            return (true, (float)yawRadians, (float)pitchRadians);
        }

        /// <summary>
        /// Unlike ResolvePossessedTurret, this requires the possessed unit to match key, shifts yaw
        /// by π, and converts pitch to degrees. A yaw of 0 becomes π, and a pitch of 0.5 rad
        /// becomes about 28.6°.
        /// </summary>
        private bool ResolvePossessedTurretForView(EntityKey key, out double aimYawRadians, out float pitchDegrees)
        {
            aimYawRadians = 0d;
            pitchDegrees = 0f;
            LocalMatchHost host = ctx != null ? ctx.Host : null;
            if (host == null)
            {
                OnlinePossessionState online = this.online?.Session.Current?.Possession;
                if (online == null || !online.HasTurret || online.UnitId != key.Id)
                {
                    return false;
                }
                aimYawRadians = online.TurretYaw + Math.PI;
                pitchDegrees = (float)(online.TurretPitch * 180d / Math.PI);
                return true;
            }
            EntityKey possessed;
            double hostYaw, hostPitch;
            if (!host.TryGetPossessedTurret(out possessed, out hostYaw, out hostPitch) || !possessed.Equals(key))
            {
                return false;
            }
            aimYawRadians = hostYaw + Math.PI;
            pitchDegrees = (float)(hostPitch * 180d / Math.PI);
            return true;
        }

        /// <summary>
        /// Only a local host can supply a pose, so online matches always get false here. The
        /// heading is converted to degrees, so π/2 becomes 90.
        /// </summary>
        private bool ResolvePossessedPose(EntityKey key, out Vector3 localPosition, out float yawDegrees)
        {
            localPosition = default(Vector3);
            yawDegrees = 0f;
            LocalMatchHost host = ctx != null ? ctx.Host : null;
            EntityState state;
            if (host == null || !host.TryGetEntityState(key, out state) || !state.Position.IsFinite)
            {
                return false;
            }
            localPosition = new Vector3((float)state.Position.X, (float)state.Position.Y, (float)state.Position.Z);
            yawDegrees = (float)(state.HeadingRadians * 180d / Math.PI);
            return true;
        }

        /// <summary>Exit requested from the HUD; ignored while possessed input is locked.</summary>
        private void RequestExitPossession()
        {
            if (fpsCameraRig != null && fpsCameraRig.IsPossessed && fpsCameraRig.IsInputLocked)
            {
                return;
            }
            ExitPossession();
        }

        private void ExitPossession()
        {
            EntityKey released;
            // The local host's end result is ignored. Online possession is released only while the
            // rig is still possessed.
            if (ctx != null && ctx.Host != null)
            {
                ctx.Host.TryEndPossession(out released);
            }
            else if (online != null && fpsCameraRig != null && fpsCameraRig.IsPossessed)
            {
                online.Session.ReleasePossession();
            }
            // The remaining cleanup runs even when nothing was possessed, so a pending online
            // request is dropped as well.
            pendingOnlinePossession = null;
            if (fpsTouchControls != null)
            {
                fpsTouchControls.Unbind();
            }
            if (fpsCameraRig != null && fpsCameraRig.IsPossessed)
            {
                fpsCameraRig.UnbindPossession();
            }
            if (controller != null)
            {
                controller.enabled = true;
            }
        }

        /// <summary>
        /// Polled per frame while a unit is possessed. Refreshes the HUD telemetry
        /// from the host state and ends possession when the unit is lost.
        /// </summary>
        private void UpdatePossessionState()
        {
            if (fpsCameraRig == null || !fpsCameraRig.IsPossessed)
            {
                return;
            }
            if (fpsTouchControls != null && touchLayout && !fpsTouchControls.IsActive)
            {
                fpsTouchControls.SetTouchActive(true);
            }
            MatchContext match = ctx;
            // A missing context, host or possession tracker ends possession at once.
            if (match == null || match.Host == null || match.Host.Possession == null)
            {
                ExitPossession();
                return;
            }
            EntityKey possessed = fpsCameraRig.PossessedKey;
            bool ours = match.Host.Possession.IsPossessed(possessed);
            bool found = match.Host.TryGetEntityState(possessed, out EntityState state);
            // A unit the host no longer lists as possessed but which is still alive ends
            // possession immediately. A missing or dead unit goes through the death transition
            // instead.
            if (!ours || !found || state.HitPoints <= 0d)
            {
                if (!found || state.HitPoints <= 0d)
                {
                    // A dead unit plays the death transition before possession ends.
                    if (fpsCameraRig.IsDying)
                    {
                        return;
                    }
                    if (fpsCameraRig.DeathFinished)
                    {
                        ExitPossession();
                        return;
                    }
                    fpsCameraRig.BeginDeathTransition();
                    return;
                }
                ExitPossession();
                return;
            }
            string display = UnitDefinitions.TryGet(state.DefinitionId, out UnitDefinition def) && def != null
                ? def.DisplayName ?? state.DefinitionId
                : state.DefinitionId;
            fpsCameraRig.UpdateTelemetry(display, state.HitPoints, state.MaxHitPoints);
            if (fpsCameraRig.TryGetComponent(out FpsHud hud))
            {
                // Ability state comes from the host. The label falls back to "Sprint" for any kind
                // other than TurboEscape.
                bool hasAbility = match.Host.TryGetPossessedAbility(out UnitAbilityKind unitAbility,
                    out double active, out double ready);
                hud.SetAbility(hasAbility, unitAbility == UnitAbilityKind.TurboEscape ? "Turbo" : "Sprint", active, ready);
            }
        }
    }
}
