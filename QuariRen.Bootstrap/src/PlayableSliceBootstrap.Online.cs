/*
 * Resolves which online service origin to use, wires identity, HTTP bridges, party and panels, and
 * then runs one online match at a time from the per-frame tick. OpenOnline shows the sign-in or
 * party panel, and BeginOnline builds an OnlineContext whose session joins in the background.
 * TickOnline then polls identity and party, rebinds every view whenever the snapshot's binding
 * changes, presents the feed, and hands off to ShowOnlineResult when the match ends. The `online`
 * field marks the live context, and closures compare it with ReferenceEquals so that callbacks
 * from a replaced context do nothing. Unity lifecycle callbacks flush the store and telemetry when
 * the app pauses, loses focus or quits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Hosting;
using QuariRen.Input;
using QuariRen.Networking;
using QuariRen.Platform;
using QuariRen.Presentation;
using QuariRen.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace QuariRen.Bootstrap
{
    /// <summary>
    /// Bounded bootstrap: the single online-backed match, alerts, audio,
    /// fog and shell.
    /// </summary>
    public sealed partial class PlayableSliceBootstrap : MonoBehaviour, IVolumeSink
    {

        /// <summary>
        /// Each adapter call has its own try/catch, so an exception from the desktop adapter cannot
        /// skip the touch adapter or the flush that follows.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            try { desktop?.HandleApplicationPause(paused); } catch { }
            try { touch?.HandleApplicationPause(paused); } catch { }
            if (paused)
            {
                // The store and telemetry are flushed only when the app pauses; resuming with
                // paused false only notifies the input adapters.
                FlushStore();
                try { telemetry?.Flush(Time.unscaledTimeAsDouble); } catch { }
            }
        }

        /// <summary>
        /// Losing focus flushes the store but not telemetry, and regaining focus does nothing.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus) FlushStore();
        }

        /// <summary>
        /// On quit, both the store and telemetry are flushed, and telemetry exceptions are
        /// swallowed.
        /// </summary>
        private void OnApplicationQuit()
        {
            FlushStore();
            try { telemetry?.Flush(Time.unscaledTimeAsDouble); } catch { }
        }

        private void InitializeOnline()
        {
            // Editor and debug builds count as development, and only development lets a
            // command-line argument replace the production origin.
            onlineOrigin = ResolveOnlineOrigin(Environment.GetCommandLineArgs(),
                Application.isEditor || Debug.isDebugBuild, out developmentOnline);
            identity = new IdentityAdapter(onlineOrigin, developmentOnline);
            // The session version is recorded so that TickOnline can notice later changes and push
            // the next identity refresh 600 seconds out.
            observedIdentityVersion = identity.SessionVersion;
            onlineHttp = new OnlineHttpBridge(identity);
            // The party and the progress panel each get their own bridge, both built over the same
            // identity adapter.
            onlineProgressHttp = new OnlineHttpBridge(identity);
            onlineProgress.Bind(onlineProgressHttp);
            party = new PartyCoordinator(onlineHttp, null);
            signInPanel.Bind(identity);
            partyPanel.Bind(party);
            // The launch callback ignores its argument and goes through BeginOnline, so all of
            // BeginOnline's guards still apply.
            partyPanel.OnMatchLaunched = _ => BeginOnline();
            // Setting wantsParty makes TickOnline open the party panel once the user is
            // authenticated and the sign-in panel has closed.
            partyPanel.OnAccountRequested = () => { wantsParty = true; onlineProgress.Hide(); signInPanel.Show(); };
            partyPanel.OnProfileRequested = () => { onlineProgress.SetMatchContext(null); onlineProgress.ShowProfile(); };
            partyPanel.OnLeaderboardRequested = () => { onlineProgress.SetMatchContext(null); onlineProgress.ShowLeaderboard(); };
            // The flag tells the lobby whether the native snapshot channel exists, and OpenOnline
            // and BeginOnline refuse to run without it.
            lobby.BindOnline(OpenOnline, SnapshotChannel.NativeSupported);
        }

        public static Uri ResolveBrowserDevelopmentOrigin(string pageUrl, bool development, out bool loopback)
        {
            loopback = false;
            Uri production = new Uri("https://api.online-play.example");
            if (development && Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri page) &&
                page.Scheme == "http" && page.IsLoopback && page.Port > 0 &&
                page.UserInfo.Length == 0 && page.AbsolutePath == "/" && page.Query == "?cc-dev-online=1" &&
                page.Fragment.Length == 0)
            {
                loopback = true;
                // GetLeftPart with Authority keeps only the scheme, host and port, which drops the
                // marker query and the path.
                return new Uri(page.GetLeftPart(UriPartial.Authority), UriKind.Absolute);
            }

            return production;
        }

        public static Uri ResolveOnlineOrigin(string[] arguments, bool development, out bool loopback)
        {
            loopback = false;
            Uri production = new Uri("https://api.online-play.example");
            if (arguments == null) return production;
            for (int index = 0; index < arguments.Length; index++)
            {
                if (arguments[index] != "-cc-online-origin") continue;
                // The pre-increment moves past the flag onto its value; if the flag is the last
                // argument, the condition fails and production is returned.
                if (development && ++index < arguments.Length &&
                    Uri.TryCreate(arguments[index], UriKind.Absolute, out Uri value) &&
                    value.Port > 0 && value.Scheme == "http" && value.IsLoopback && value.UserInfo.Length == 0 &&
                    value.AbsolutePath == "/" && value.Query.Length == 0 && value.Fragment.Length == 0)
                {
                    loopback = true;
                    return value;
                }

                // Outside development a well-formed loopback value is ignored, so release builds
                // always talk to production.
                return production;
            }

            return production;
        }

        private void OpenOnline()
        {
            // Opening is refused while a local match context exists, an online match is live, or a
            // previous online close is still running.
            if (!SnapshotChannel.NativeSupported || ctx != null || online != null ||
                (onlineClosing != null && !onlineClosing.IsCompleted)) return;
            wantsParty = true;
            onlineProgress.Hide();
            onlineResultShown = false;
            onlineResultStamp = null;
            lobby.SetOnlineProfileContext(false);
            // When already signed in, wantsParty is cleared because the party panel opens
            // directly; otherwise TickOnline opens it after sign-in.
            if (identity.IsAuthenticated) { wantsParty = false; partyPanel.Show(); }
            else signInPanel.Show();
        }

        private void BeginOnline()
        {
            // Starting requires an idle party whose room has a descriptor, a signed-in identity,
            // no live online match and no close still pending.
            if (!SnapshotChannel.NativeSupported ||
                online != null || !identity.IsAuthenticated || party.IsBusy || party.Room?.Descriptor == null ||
                (onlineClosing != null && !onlineClosing.IsCompleted)) return;
            // EndMatch runs before the new context is published to the online field.
            EndMatch();
            partyPanel.Hide();
            signInPanel.Hide();
            lobby.Hide();
            wantsParty = false;
            var c = new OnlineContext();
            // The session receives lambdas rather than values, so it always reads the current
            // authentication state and session version.
            c.Session = new OnlinePlayableSession(onlineOrigin, party, () => identity.IsAuthenticated,
                () => identity.SessionVersion, developmentOnline);
            c.Hud = new OnlineHudAdapters(() => c.Session.Current, () => c.Session.InputReady,
                SelectedOwnBuilding, () => productionPanel.ActiveTab);
            // The faction is looked up on each call, so it changes once the descriptor arrives
            // after joining.
            c.Hud.OwnFaction = () =>
            {
                PartyMatchDescriptor descriptor = c.Session.Descriptor;
                if (descriptor != null)
                    for (int i = 0; i < descriptor.Roster.Count; i++)
                        if (descriptor.Roster[i].Owner == c.Session.OwnOwner) return descriptor.Roster[i].Faction;
                // If the viewer is absent from the roster, or the descriptor has not arrived yet,
                // Vanguard is used.
                return Faction.Vanguard;
            };
            c.Alerts = new AlertMonitor(party.OwnOwner);
            // Picking a building id first cancels any armed target, so placement and targeting are
            // not armed together.
            c.Hud.BindActions((kind, payload) => c.Session.Submit(kind, payload), id =>
            {
                c.Target?.Cancel();
                c.Placement?.Arm(id);
            });
            c.Session.Receipt = (receipt, request) =>
            {
                // Receipts that reach a context which is no longer the live one are ignored.
                if (!ReferenceEquals(online, c)) return;
                c.Hud.ObserveReceipt(receipt, request.Kind);
                // Audio plays only for accepted receipts, and only when a view is available to
                // place the sound.
                if (receipt.Status == "accepted" && c.Session.Current?.View != null)
                {
                    audioFeedback.PlayAcceptedRequest(c.Session.Current.Binding.Stamp, request,
                        request.Sequence, c.Session.Current.View, c.Session.OwnOwner);
                }
            };
            // The context is published and any previous result state is cleared before the join
            // starts, so receipts and ticks recognise it from the start.
            online = c; onlineResultShown = false; onlineResultStamp = null; onlineProgress.Hide();
            settingsPanel.SetLeaveAction(LeaveMatch);
            // The join's return value is not kept; join progress is read from Session.Status and
            // Session.Current in TickOnline.
            c.Session.JoinAsync(); onlineEndResult = null;
            onlineStartedAt = Time.unscaledTimeAsDouble;
            telemetry?.ResetFpsWindow();
            telemetry?.Track("match_start", "mode", party.Room?.Mode ?? "online", "online", true,
                "tier", TierName(), "touch", touchLayout);
            // The first background identity refresh is scheduled ten minutes of unscaled time
            // after the match starts.
            nextIdentityRefresh = Time.unscaledTimeAsDouble + 600.0;
            SetHudVisible();
        }

        /// <summary>
        /// Decides whether a building may be previewed at a grid cell. The footprint must fit in
        /// the grid (x + FootprintX may equal GridWidth), the build menu must list the id as
        /// Available, and the footprint must not overlap any existing building.
        /// </summary>
        private bool PreviewOnlinePlacement(string id, int x, int z)
        {
            OnlineContext c = online;
            MapBlueprint map = c?.Session.Blueprint;
            if (c == null || !c.Session.InputReady || map == null ||
                !BuildingDefinitions.TryGet(id, out BuildingDefinition definition) ||
                x < 0 || z < 0 || x + definition.FootprintX > map.GridWidth || z + definition.FootprintZ > map.GridHeight)
                return false;
            bool available = false;
            IReadOnlyList<IHudBuildEntry> entries = c.Hud.BuildMenu.Entries;
            // A single matching entry in the Available state is enough to allow the building.
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].DefinitionId == id && entries[i].State == BuildAvailabilityState.Available)
                    available = true;
            if (!available) return false;
            IReadOnlyList<BuildingSnapshot> buildings = c.Session.Current.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                BuildingSnapshot occupied = buildings[i];
                // This is a half-open rectangle overlap test. For example, a 2x2 footprint at
                // (3,3) against a 2x2 building at (4,4) passes all four comparisons and is
                // rejected. At (2,2), the test 2+2 > 4 fails, so the edges only touch and
                // placement is allowed.
                if (x < occupied.GridX + occupied.FootprintX && x + definition.FootprintX > occupied.GridX &&
                    z < occupied.GridZ + occupied.FootprintZ && z + definition.FootprintZ > occupied.GridZ)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Called whenever the snapshot's binding differs from the context's binding. It first
        /// tears down input modes, controllers, views and per-match consumers tied to the old
        /// binding, then rebuilds them around the new stamp and map.
        /// </summary>
        private void BindOnline(OnlineContext c, OnlineGameSnapshot snapshot)
        {
            c.Placement?.Dispose(); c.Target?.Cancel(); controller?.UnbindMatch(); desktop.Unbind();
            if (touch?.IsBound == true) touch.Unbind();
            entityView.ResetAll();
            if (mapView.IsBound) mapView.Unbind();
            ResetMatchScopedConsumers();
            impacts.ResetMatchLifecycle();
            audioManager.ResetMatchLifecycle();
            // FeedRevision is set to -1 so the next tick submits the view unless the snapshot
            // revision is also -1. Clearing MusicStarted and the alerts restarts music and alert
            // tracking for the new binding.
            c.Binding = snapshot.Binding; c.FeedRevision = -1L; c.MusicStarted = false; c.Alerts.Reset();
            MapBlueprint map = c.Session.Blueprint;
            // Placement and targeting only accept input while this context is still the live one
            // and the session is ready for input.
            c.Placement = new PlacementMode(map, () => ReferenceEquals(online, c) && c.Session.InputReady, PreviewOnlinePlacement,
                (kind, payload) => c.Session.Submit(kind, payload));
            c.Placement.Configure(rtsCamera, uiCapture, litTemplate);
            ConfigurePlacementTouch(c.Placement);
            c.Target = new TargetMode(() => ReferenceEquals(online, c) && c.Session.InputReady,
                (kind, payload) => c.Session.Submit(kind, payload));
            c.Target.Configure(rtsCamera, uiCapture);
            mapView.Bind(snapshot.Binding.Stamp, map, CreateMapStyle(map.Biome));
            environmentController?.SetBiome(map.Biome);
            entityView?.SetBiome(map.Biome);
            entityView.SetGridSize(map.GridSize);
            entityView.SetAirRenderHeight(map.AirCruiseHeight);
            entityView.SetHarvestingPredicate(IsOwnHarvesterHarvesting);
            entityView.SetHarvesterCargoPredicate(OwnHarvesterCargoFraction);
            entityView.Bind(snapshot.Binding.Stamp);
            fogView.SetMapSize(map.MapWidth, map.MapHeight);
            minimap.SetBlueprint(map);
            minimap.SetRoads(mapView.Roads);
            minimap.SetHostView(c.Hud.SelectionHost);
            minimap.SetEconomyView(c.Hud.Economy);
            selectionPanel.SetHostView(c.Hud.SelectionHost);
            // The input identity takes its session id and generation from the snapshot binding, so
            // desktop and touch commands carry the current binding's values.
            InputIdentity identity = new InputIdentity(c.Session.OwnOwner, snapshot.Binding.ViewerTeam,
                snapshot.Binding.SessionId, snapshot.Binding.SessionGeneration);
            desktop.BindRemote(identity, c.Session.InputSink, snapshot.Binding.Stamp.MatchUid,
                snapshot.Binding.Stamp.Epoch, entityView, rtsCamera, uiCapture);
            entityView.IsPossessedPredicate = null;
            entityView.PossessedPoseResolver = null;
            entityView.PossessedTurretResolver = ResolvePossessedTurretForView;
            if (selectionPanel != null)
                selectionPanel.OnRequestPossession = StartPossession;
            // Desktop input is muted while the first-person rig is possessing a unit.
            desktop.InputSuppressed = () => fpsCameraRig != null && fpsCameraRig.IsPossessed;
            controller?.BindMatch();
            // Touch is bound here only when touch is enabled and a touchscreen exists; TickOnline
            // retries the binding on later frames.
            if (touch != null && enableTouchWhenAvailable && Touchscreen.current != null)
                touch.BindRemote(identity, snapshot.Binding.Stamp.MatchUid, snapshot.Binding.Stamp.Epoch,
                    entityView, rtsCamera, desktop, uiCapture);
            economyHud.Bind(c.Hud.Economy);
            buildPanel.Bind(c.Hud.BuildMenu, c.Hud.RequestPlaceBuilding);
            buildPanel.SetEconomyView(c.Hud.Economy);
            buildPanel.SetIconResolver(ResolveIcon);
            productionPanel.Bind(c.Hud.Production, c.Hud.Train,
                unit => c.Hud.RequestProduceUnit(c.Hud.Train.ActiveBuildingId, unit),
                (index, unit) => c.Hud.RequestCancelProduction(c.Hud.Production.ActiveBuildingId, index, unit));
            productionPanel.BindBuildingActions(c.Hud.SelectedBuilding.Get, key => c.Hud.Sell(key), key => c.Hud.Repair(key));
            productionPanel.SetEconomyView(c.Hud.Economy);
            productionPanel.SetIconResolver(ResolveIcon);
            settingsPanel.SetLeaveAction(LeaveMatch);
            // best-effort: the first base site of the viewer's team.
            foreach (BaseSite site in map.BaseSites)
                if (site.TeamId == snapshot.Binding.ViewerTeam)
                {
                    rtsCamera.SetTarget(new Vector3((float)site.Position.X, 0.0f, (float)site.Position.Z));
                    break;
                }
            // Resetting the throttle makes the next tick push map resources immediately.
            nextResourceRefresh = 0.0;
            BindCount++;
            SetHudVisible();
        }

        private void TickOnline(double now)
        {
            if (identity == null) return;
            // A changed session version means the identity was just renewed, so the periodic
            // refresh is pushed 600 seconds out.
            if (observedIdentityVersion != identity.SessionVersion)
            {
                observedIdentityVersion = identity.SessionVersion;
                nextIdentityRefresh = now + 600.0;
            }
            if (onlineClosing != null && onlineClosing.IsCompleted)
            {
                // Reading Exception marks a faulted task's exception as observed before the
                // reference is dropped.
                if (onlineClosing.IsFaulted) _ = onlineClosing.Exception;
                onlineClosing = null;
            }
            if (refreshIdentity != null && refreshIdentity.IsCompleted)
            {
                if (refreshIdentity.IsFaulted) _ = refreshIdentity.Exception;
                refreshIdentity = null;
            }
            if (wantsParty && identity.IsAuthenticated && !signInPanel.IsOpen)
            { wantsParty = false; partyPanel.Show(); }
            // A background refresh starts only when sign-in, identity, party and progress are all
            // idle and no refresh is pending. Any match must also be in the Playing state.
            if (identity.IsAuthenticated && !identity.IsBusy && !signInPanel.IsOpen &&
                !party.IsBusy && !onlineProgress.IsBusy && refreshIdentity == null && now >= nextIdentityRefresh &&
                (online == null || online.Session.Status == OnlinePlayStatus.Playing))
            {
                nextIdentityRefresh = now + 600.0;
                refreshIdentity = identity.RefreshAsync(default);
            }
            if (online == null)
            {
                // The party is ticked only when there is no match, and it is told to be active
                // only while its panel is open and identity is idle.
                party.Tick(now, partyPanel.IsOpen && !identity.IsBusy);
                // A room reaching the "running" phase starts the match for every member with the
                // panel open, not only for the one who launched it.
                if (partyPanel.IsOpen && party.Room?.Phase == "running" && !party.IsBusy) BeginOnline();
                return;
            }
            OnlineContext c = online;
            c.Session.Tick(now);
            // Touch binding is retried every frame until it succeeds, reusing the desktop identity
            // once desktop is bound.
            if (c.Binding != null && touch != null && !touch.IsBound && enableTouchWhenAvailable &&
                Touchscreen.current != null && desktop.IsBound)
                touch.BindRemote(desktop.Identity, c.Binding.Stamp.MatchUid, c.Binding.Stamp.Epoch,
                    entityView, rtsCamera, desktop, uiCapture);
            SwitchToTouchLayoutOnFirstTouch();
            // A closed session tears the match down and returns to the lobby in the same frame.
            if (c.Session.Status == OnlinePlayStatus.Closed) { EndOnline(false); lobby.ShowLobby(); return; }
            OnlineGameSnapshot snapshot = c.Session.Current;
            if (snapshot == null || c.Session.Status == OnlinePlayStatus.Failed)
            {
                // Possession is dropped whenever there is no snapshot or the session has failed.
                if (fpsCameraRig != null && fpsCameraRig.IsPossessed) ExitPossession();
            }
            if (snapshot != null)
            {
                if (c.Binding == null || !c.Binding.Equals(snapshot.Binding)) BindOnline(c, snapshot);
                currentView = snapshot.View;
                c.Hud.Refresh();
                // Resource updates only happen on presentation changes and are throttled to once
                // every 0.5 seconds.
                if (c.Session.PresentationChanged && now >= nextResourceRefresh)
                {
                    mapView.UpdateResources(snapshot.Binding.Stamp, snapshot.Resources);
                    nextResourceRefresh = now + 0.5;
                }
                // The entity view is resubmitted only when the snapshot revision moves, and each
                // resubmission is counted.
                bool feedChanged = c.FeedRevision != snapshot.Revision;
                if (feedChanged)
                {
                    c.FeedRevision = snapshot.Revision;
                    entityView.Submit(currentView); ProjectionsPresented++;
                }
                UpdateOnlinePossession(snapshot, feedChanged);
                if (c.Session.PresentationChanged)
                {
                    List<AbilityReadout> abilities = FeedFanout.Abilities(currentView, c.Session.OwnOwner);
                    impacts.Present(currentView, abilities, FeedFanout.Support(currentView));
                    mapView.PresentDecals(currentView);
                    audioManager.Present(currentView, abilities);
                    markers.SyncCrates(currentView);
                    if (!c.MusicStarted)
                    {
                        c.MusicStarted = true;
                        audioManager.PlayMusic("PeaceTime");
                        // Only the "arctic" biome uses snow ambience; every other biome gets wind.
                        audioManager.SetAmbience(c.Session.Blueprint.Biome == "arctic" ? "Snow" : "Wind", 1f);
                        audioManager.PlayCue("GameStart");
                    }
                    foreach (Alert alert in c.Alerts.Process(currentView,
                        snapshot.Economy.EnergyConsumed > snapshot.Economy.EnergyProduced))
                    {
                        PresentBaseAlert(alert);
                        audioManager.PlayCue(alert.CueId, alert.Position.HasValue
                            ? new Vector3((float)alert.Position.Value.X, 0.0f, (float)alert.Position.Value.Z) : (Vector3?)null);
                        // The text toast is rate-limited per cue by TryTakeText, while the audio
                        // cue plays for every alert.
                        if (c.Alerts.TryTakeText(alert.CueId, now))
                            actionBar.ShowToast(LocaleBindings.CueAlertText(alert.CueId), 3.0f);
                    }
                }
                audioFeedback.PresentSelection(currentView, c.Session.OwnOwner, desktop.Selection);
                unitAudioLoops.Present(currentView, IsOwnHarvesterHarvesting);
                SafeRefusal refusal; CommandKind rejectedKind;
                // At most 64 refusals are drained per frame, so a burst cannot stall a single
                // frame.
                for (int i = 0; i < 64 && c.Hud.TryPollRefusal(out refusal, out rejectedKind); i++)
                {
                    if (commandFeedback != null) commandFeedback.Show(refusal);
                    actionBar.ShowToast(LocaleAdapter.GetRefusalText(refusal), 3.0f);
                }
                // An ended match shows the result and returns before the HUD, placement and action
                // bar work below.
                if (snapshot.Phase == MatchPhase.Ended) { ShowOnlineResult(snapshot); return; }
            }
            // This refresh also runs on frames without a snapshot, so the HUD follows input
            // readiness even before the first snapshot.
            c.Hud.Refresh();
            // Losing input readiness disarms placement and targeting, so no command is queued
            // while orders are paused.
            if (!c.Session.InputReady) { c.Placement?.Cancel(); c.Target?.Cancel(); }
            if (c.Placement != null) c.Placement.TouchAnchorMode = touchLayout;
            c.Placement?.Tick(); c.Target?.Tick(); HandleHotkeys(); UpdateOnlineActionBar(c);
            float online_inset = productionPanel.ContentTopInset;
            // The build panel inset is pushed only when the production panel's inset actually
            // changes.
            if (!Mathf.Approximately(online_inset, lastTopInset))
            {
                lastTopInset = online_inset;
                buildPanel.SetTopInset(online_inset);
            }
            buildPanel.SetPlacementActive(c.Placement?.Armed);
            HudSelectedBuildingView online_building = c.Hud.SelectedBuilding.Get();
            // When nothing is selected, a null definition id and key id 0 are sent.
            productionPanel.NotifySelectedBuilding(online_building?.DefinitionId, online_building != null ? online_building.Key.Id : 0);
            selectionPanel.SetBuildModeActive(c.Placement?.IsArmed == true || (c.Target?.IsArmed == true));
        }

        /// <summary>
        /// Rebuilds the action bar every frame between BeginFrame and EndFrame. The leave button
        /// and the status text are always present; cancel, ability and touch controls depend on the
        /// current mode and view.
        /// </summary>
        private void UpdateOnlineActionBar(OnlineContext c)
        {
            actionBar.BeginFrame();
            // The touch layout only places controls on the touch rows once the touch adapter is
            // actually bound.
            bool touch_command_surface = touchLayout && touch?.IsBound == true;
            if (touch_command_surface)
            {
                actionBar.Use(ActionBar.Row.Camera, "online:leave", LocaleAdapter.Get("act_leave"),
                    HudIconSprites.Get("leave"), ActionBar.CancelColor, true, LeaveMatch);
            }
            else
            {
                actionBar.Use(ActionBar.Row.Abilities, "online:leave", "LEAVE MATCH", null,
                    ActionBar.CancelColor, true, LeaveMatch);
            }
            // The status is chosen in order of precedence: unready input (failed or recovering),
            // then armed placement, then armed targeting, then the default text.
            actionBar.SetStatus(!c.Session.InputReady
                ? c.Session.Status == OnlinePlayStatus.Failed ? "Connection unavailable. Leave and rejoin the game." : "Recovering online state — orders paused"
                : c.Placement?.IsArmed == true ? (touchLayout ? LocaleAdapter.Get("placeTouchHint") : "Choose a building location")
                : c.Target?.IsArmed == true ? "Choose a target" : "Online match");
            // An armed placement or target keeps a cancel button.
            if (c.Placement?.IsArmed == true || c.Target?.IsArmed == true)
            {
                actionBar.Use(ActionBar.Row.Abilities, "online:cancel", LocaleAdapter.Get("act_cancel"),
                    actionBar.IsContextMode ? HudIconSprites.Get("cancel") : null,
                    ActionBar.CancelColor, true, () => { c.Placement?.Cancel(); c.Target?.Cancel(); });
            }
            // The bounded ability row, driven by the session's own view.
            if (currentView != null)
                foreach (ViewAbilityStatusDto ability in currentView.OwnAbilities)
                {
                    if (ability == null || !ability.Unlocked) continue;
                    string token = ability.Ability;
                    string label = token.ToUpperInvariant();
                    // The cooldown is rounded up to whole seconds; for example, ReadyAt minus
                    // ServerTime of 2.3 shows "3s".
                    if (!ability.Available && ability.ReadyAt > currentView.ServerTime)
                        label += " " + Math.Ceiling(ability.ReadyAt - currentView.ServerTime).ToString() + "s";
                    // Pressing an ability cancels placement and arms targeting with the ability
                    // token; the button is enabled only when input is ready and the ability is
                    // available.
                    actionBar.Use(ActionBar.Row.Abilities, "online:" + token, label,
                        ResolveIcon("ability", token) ?? (actionBar.IsContextMode ? HudIconSprites.Get("ability") : null),
                        ability.Available ? ActionBar.AvailableColor : ActionBar.DisabledColor,
                        c.Session.InputReady && ability.Available,
                        () => { c.Placement?.Cancel(); c.Target?.Arm(token); });
                }
            // Device-gated controls ride the shared touch input bar.
            if (touch_command_surface)
            {
                // Unit commands appear only while the selection holds the viewer's own units.
                // Otherwise attack-move is disarmed, so it cannot stay armed with no units to
                // command.
                if (TouchActionContext.From(desktop.Selection.SelectedUnits, currentView, c.Session.OwnOwner).HasOwnUnits)
                {
                    TouchIntent("online:stop", "act_stop", "stop", DesktopIntentKind.Stop);
                    // Armed attack-move is surfaced by its armed tint.
                    actionBar.Use(ActionBar.Row.Touch, "online:attack", LocaleAdapter.Get("act_attackMove"),
                        HudIconSprites.Get("attackmove"), touch.AttackMoveArmed ? ActionBar.ArmedColor : ActionBar.AvailableColor,
                        c.Session.InputReady, () => touch.AttackMoveArmed = !touch.AttackMoveArmed);
                    TouchIntent("online:scatter", "act_scatter", "scatter", DesktopIntentKind.Scatter);
                    TouchIntent("online:stance", "act_stance", "stance", DesktopIntentKind.SetStance);
                }
                else touch.AttackMoveArmed = false;
                // The box button toggles between box-select and pan, and its label and icon show
                // the mode that is currently active.
                actionBar.Use(ActionBar.Row.Camera, "online:box", LocaleAdapter.Get(touch.BoxMode ? "act_box" : "act_pan"),
                    HudIconSprites.Get(touch.BoxMode ? "box" : "pan"),
                    touch.BoxMode ? ActionBar.ArmedColor : ActionBar.AvailableColor, true, () => touch.SetBoxMode(!touch.BoxMode));
                CameraIntent("online:home", "act_home", "home", DesktopIntentKind.FocusHome);
                CameraIntent("online:alert", "act_alert", "alert", DesktopIntentKind.FocusLastAlert);
            }
            actionBar.SetSelectionShown(selectionPanel != null && selectionPanel.IsPanelShown);
            actionBar.EndFrame();
        }

        private void ShowOnlineResult(OnlineGameSnapshot snapshot)
        {
            // A winner team of 0 is a draw; any other value is compared with the viewer's team.
            MatchOutcome outcome = snapshot.WinnerTeam == 0 ? MatchOutcome.Draw
                : snapshot.WinnerTeam == snapshot.Binding.ViewerTeam ? MatchOutcome.Victory : MatchOutcome.Defeat;
            var result = new HudLobbyResult(snapshot.Binding.Stamp.MatchUid, MatchKind.Normal, outcome, "online",
                null, 0L, 0, 0, false, true);
            // The outcome is also kept as a short "win", "loss" or "draw" code.
            onlineEndResult = outcome == MatchOutcome.Victory ? "win" : outcome == MatchOutcome.Defeat ? "loss" : "draw";
            onlineResultShown = true;
            onlineResultStamp = snapshot.Binding.Stamp;
            onlineProgress.SetMatchContext(onlineResultStamp);
            lobby.SetOnlineProfileContext(true);
            // The result stamp and profile context are stored before EndOnline runs, and the lobby
            // result is shown after the match is torn down.
            EndOnline(true);
            lobby.ShowResult(result);
        }
    }
}
