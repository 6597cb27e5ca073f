/*
 * Builds the in-match HUD, world overlays and menu panels as children of the bootstrap, and holds
 * the lobby callbacks that start, replay and leave matches. CreateUi creates each view or panel
 * and then wires it with closures that read fields such as currentView, ctx, online, store and
 * audioManager when they are called, not when they are wired, so a new match or session is seen
 * without rebinding. Order inside CreateUi matters: the fog view exists before map and minimap use
 * it, and every panel exists before ApplyTouchLayout and the font calls reach it. The static hit
 * tests IsGarrisonPoint and BridgePointState are handed to the desktop input as callbacks. Lobby
 * callbacks normalize a request through MatchFactory and start it with BeginMatch, showing a
 * refusal when either step fails.
 */
using System;
using QuariRen.Core;
using QuariRen.Presentation;
using QuariRen.Hosting;
using QuariRen.Input;
using QuariRen.Platform;
using QuariRen.UI;
using QuariRen.Definitions;
using QuariRen.Networking;
using UnityEngine;

namespace QuariRen.Bootstrap
{
    public sealed partial class PlayableSliceBootstrap : MonoBehaviour, IVolumeSink
    {
        /// <summary>
        /// Expects desktop, entityView and settings to exist already, because they are dereferenced
        /// directly here, while mapView and rtsCamera are mostly null-checked before use.
        /// </summary>
        private void CreateUi()
        {
            uiRoot = new GameObject("[CC UI]");
            uiRoot.transform.SetParent(transform, false);

            // The fog view is created before the map and minimap hookups below, since both take it
            // as their fog source.
            GameObject fogGo = new GameObject("FogView");
            fogGo.transform.SetParent(transform, false);
            fogView = fogGo.AddComponent<FogView>();
            fogView.SetMaterialTemplate(fogMaterialTemplate);
            fogView.Bind(() => CurrentView());
            if (mapView != null) mapView.FogSource = fogView;
            // Until a projection exists, the map renders for viewer team 1.
            if (mapView != null) mapView.ViewerTeamSource = () => currentView != null ? currentView.ViewerTeam : 1;

            economyHud = Panel<EconomyHud>("EconomyHud");
            productionPanel = Panel<ProductionPanel>("ProductionPanel");
            buildPanel = Panel<BuildPanel>("BuildPanel");
            selectionPanel = Panel<SelectionPanel>("SelectionPanel");
            selectionBox = Panel<SelectionBoxRenderer>("SelectionBoxRenderer");
            selectionBox.Bind(desktop);
            commandFeedback = Panel<CommandFeedback>("CommandFeedback");
            hoverHint = Panel<HoverHint>("HoverHint");
            hoverHint.Bind(desktop, entityView, rtsCamera, uiCapture);

            GameObject ringsGo = new GameObject("[SelectionRings]");
            ringsGo.transform.SetParent(transform, false);
            selectionRingRenderer = ringsGo.AddComponent<SelectionRingRenderer>();
            selectionRingRenderer.Bind(desktop, entityView);
            // Linear search of the current projection's supply trucks that returns the radius of
            // the first truck whose key matches. It returns 0 when there is no projection, no
            // truck list or no match, such as for a selected tank.
            selectionRingRenderer.SupplyRadius = key =>
            {
                var trucks = CurrentView()?.SupplyTrucks;
                if (trucks != null)
                {
                    foreach (var t in trucks)
                    {
                        if (t != null && t.Truck.Equals(key)) return t.Radius;
                    }
                }
                return 0d;
            };

            GameObject veterancyGo = new GameObject("[VeterancyBadges]");
            veterancyGo.transform.SetParent(transform, false);
            veterancyBadgeRenderer = veterancyGo.AddComponent<VeterancyBadgeRenderer>();
            // The camera passed here is null when no RTS camera exists.
            veterancyBadgeRenderer.Bind(() => CurrentView(), entityView, rtsCamera != null ? rtsCamera.Camera : null, audioManager);

            GameObject healthGo = new GameObject("[HealthBars]");
            healthGo.transform.SetParent(transform, false);
            healthBarRenderer = healthGo.AddComponent<HealthBarRenderer>();
            // Health bars ask for the selection per key and for the hovered key. The hovered key
            // is null when the hover hint is missing.
            healthBarRenderer.Bind(
                () => CurrentView(),
                entityView,
                rtsCamera != null ? rtsCamera.Camera : null,
                isSelected: key => IsSelectedForBars(key),
                hovered: () => hoverHint != null ? hoverHint.HoveredKey : (EntityKey?)null);

            // Track marks reported by entity views reach the map only when a map view exists.
            // Otherwise they are dropped.
            entityView.TrackSink = (p, yaw, width) =>
            {
                if (mapView != null) mapView.SpawnTrack(p, yaw, width);
            };

            // Faction accents for units/buildings (multiplayer: by owner).
            FactionView.Resolver = dto => entityView.FactionFor(dto);
            // The owner's faction comes from the online roster. Offline play, or an owner not in
            // the roster, gets Vanguard.
            entityView.FactionResolver = owner =>
            {
                // The first roster slot whose owner matches decides the faction.
                var descriptor = online?.Session?.Descriptor;
                if (descriptor != null)
                {
                    foreach (var slot in descriptor.Roster)
                    {
                        if (slot.Owner == owner) return slot.Faction;
                    }
                }
                return Faction.Vanguard;
            };

            GameObject garrisonGo = new GameObject("[GarrisonView]");
            garrisonGo.transform.SetParent(transform, false);
            garrisonView = garrisonGo.AddComponent<GarrisonView>();
            // Feature holders are looked up on the map by index. Without a map view, both the
            // lookup and the parent transform are null.
            garrisonView.Bind(() => CurrentView(), index => mapView != null ? mapView.GetFeatureHolder(index) : null, mapView != null ? mapView.transform : null);
            // Reads the currentView field directly, which is the same value CurrentView returns.
            desktop.GarrisonPointTest = point => IsGarrisonPoint(currentView, point);

            GameObject mapControlGo = new GameObject("[MapControlView]");
            mapControlGo.transform.SetParent(transform, false);
            mapControlView = mapControlGo.AddComponent<MapControlView>();
            mapControlView.Bind(() => CurrentView(), index => mapView != null ? mapView.GetBridgeObject(index) : null);

            // Destination marker.
            GameObject orderMarkersGo = new GameObject("[OrderMarkers]");
            orderMarkersGo.transform.SetParent(transform, false);
            orderMarkers = orderMarkersGo.AddComponent<OrderMarkersRenderer>();
            orderMarkers.Bind(desktop, entityView, () => CurrentView());
            // The desktop receives the 0/1/2 codes of BridgePointState for the point under an
            // order.
            desktop.BridgePointTest = point => BridgePointState(currentView, point);
            // The null-conditional call makes a ground order a no-op for markers if the renderer
            // is absent.
            desktop.GroundOrderIssued = (point, attack) => orderMarkers?.NotifyOrder(point, attack);

            // The base alert banner jumps the camera to the alert position.
            baseAlertBanner = Panel<BaseAlertBanner>("BaseAlertBanner");
            // Alert positions map to a camera target on the ground plane: X and Z are kept and
            // height is set to 0.
            baseAlertBanner.SetJumpAction(p => rtsCamera.SetTarget(new Vector3((float)p.X, 0f, (float)p.Z)));

            // Screen-space storm feedback.
            GameObject ionFxGo = new GameObject("[IonStormFx]");
            ionFxGo.transform.SetParent(transform, false);
            ionStormEffects = ionFxGo.AddComponent<IonStormEffects>();
            ionStormEffects.Bind(rtsCamera != null ? rtsCamera.Camera : null);

            // Scoreboard, settings, engine lobby, profile and minimap.
            MenuKit.SetFonts(titleFont, labelFont, bodyFont);
            minimap = Panel<MinimapPanel>("MinimapPanel");
            scorePanel = Panel<ScorePanel>("ScorePanel");
            trainingPanel = Panel<TrainingPanel>("TrainingPanel");
            sandboxPanel = Panel<SandboxPanel>("SandboxPanel");
            blitzPanel = Panel<BlitzPanel>("BlitzPanel");
            lobby = Panel<LobbyPanel>("LobbyPanel");
            settingsPanel = Panel<SettingsPanel>("SettingsPanel");
            profile = Panel<ProfilePanel>("ProfilePanel");
            signInPanel = Panel<SignInPanel>("SignInPanel");
            partyPanel = Panel<PartyPanel>("PartyPanel");
            onlineProgress = Panel<OnlineProgressPanel>("OnlineProgressPanel");
            persistenceView = Panel<LocalPersistenceView>("LocalPersistenceView");
            actionBar = Panel<ActionBar>("ActionBar");
            placementBar = Panel<PlacementConfirmBar>("PlacementConfirmBar");
            placementBar.SetFont(labelFont);
            // Confirm and cancel act on whatever placement is current at press time, and do
            // nothing when none is active.
            placementBar.Bind(() => { CurrentPlacement?.ConfirmAnchor(); },
                              () => { CurrentPlacement?.Cancel(); });

            // The action bar is initialized before ApplyTouchLayout further down sets its touch
            // layout and reservations.
            actionBar.Initialize(labelFont, touchLayout);

            // World markers for crates and beacons (owned lit assets).
            GameObject markersGo = new GameObject("[Markers]");
            markersGo.transform.SetParent(transform, false);
            markers = markersGo.AddComponent<WorldMarkers>();
            markers.Configure(crateCreditsPrefab, crateRepairPrefab, beaconPrefab, litTemplate);
            economyHud.SetFonts(labelFont, bodyFont);
            productionPanel.SetFonts(labelFont, bodyFont);
            buildPanel.SetFonts(labelFont, bodyFont);
            selectionPanel.SetFonts(labelFont, bodyFont);
            commandFeedback.SetFonts(labelFont, bodyFont);
            baseAlertBanner.SetFonts(labelFont, bodyFont);
            hoverHint.SetFonts(labelFont, bodyFont);
            minimap.SetFonts(labelFont, bodyFont);
            scorePanel.SetFonts(labelFont, bodyFont);
            trainingPanel.SetFonts(labelFont, bodyFont);
            sandboxPanel.SetFonts(labelFont, bodyFont);
            blitzPanel.SetFonts(labelFont, bodyFont);
            lobby.SetFonts(labelFont, bodyFont);
            lobby.SetTitleFont(titleFont);
            settingsPanel.SetFonts(labelFont, bodyFont);
            profile.SetFonts(labelFont, bodyFont);
            persistenceView.SetFonts(labelFont, bodyFont);
            // Runs after every panel it touches exists. It also reads minimap.ReservedWidth and
            // productionPanel.SidebarCollapsed through ApplyBottomReservations.
            ApplyTouchLayout(touchLayout);
            buildPanel.SetIconResolver(ResolveIcon);
            productionPanel.SetIconResolver(ResolveIcon);
            // Switching production tabs recomputes whether the build panel is shown.
            productionPanel.SetTabChangedHandler(_ => UpdateBuildPanelVisibility());
            // Collapsing or expanding the sidebar moves the build panel and recomputes the
            // right-hand bottom reservation.
            productionPanel.SetSidebarCollapsedHandler(collapsed =>
            {
                buildPanel.SetSidebarCollapsed(collapsed);
                ApplyBottomReservations(touchLayout, collapsed);
            });
            // Syncs the build panel with the production panel's starting collapse state, since the
            // handler above fires only on later changes.
            buildPanel.SetSidebarCollapsed(productionPanel.SidebarCollapsed);
            // Builds a fresh snapshot on each call, so the profile and lobby views reflect the
            // store's current status, record and locale.
            Func<ProfileDisplaySnapshot> profileSnapshot = () =>
                LocalPersistenceAdapter.ToProfileSnapshot(store.Status, store.Record, LocaleAdapter.CurrentLocale);
            profile.Bind(profileSnapshot);
            lobby.Bind(OnLobbyStart, OnLobbyReplay, OnLobbyReturn);
            InitializeOnline();
            lobby.SetProfileView(profileSnapshot);
            lobby.SetSettingsAction(() => settingsPanel.SetOpen(!settingsPanel.IsOpen));
            // Once an online result has been shown, the profile button opens the online progress
            // view with the stored result stamp instead of toggling the local profile.
            lobby.SetProfileAction(() =>
            {
                if (onlineResultShown)
                {
                    onlineProgress.SetMatchContext(onlineResultStamp);
                    onlineProgress.ShowProfile();
                }
                else profile.Toggle();
            });
            persistenceView.Bind(() => store.Status);
            // Settings changes are stamped with unscaled time, which keeps advancing while the
            // game's time scale is paused.
            settingsPanel.Bind(settings.GetLocale, l => settings.SetLocale(l, Time.unscaledTimeAsDouble),
                               settings.GetVolume, (g, v) => settings.SetVolume(g, v, Time.unscaledTimeAsDouble));
            settingsPanel.SetMuteHandlers(g => audioManager.IsGroupMuted(g), (g, m) => audioManager.SetGroupMuted(g, m));
            // The title is null while music is inaudible. The play button toggles the stopped
            // state when music is audible or already stopped, and otherwise restarts the current
            // music mode.
            settingsPanel.SetMusicHandlers(
                () => audioManager.IsMusicAudible ? audioManager.CurrentTrackTitle : null,
                () => !audioManager.IsMusicAudible,
                () => audioManager.PreviousTrack(),
                () =>
                {
                    if (audioManager.IsMusicAudible || audioManager.MusicStopped) audioManager.ToggleMusicStopped();
                    else audioManager.PlayMusic(audioManager.CurrentMusicMode);
                },
                () => audioManager.NextTrack());
            // Graphics handlers are wired only when a render-quality component exists, and chosen
            // tiers are persisted.
            if (renderQuality != null)
                settingsPanel.SetGraphicsHandlers(() => renderQuality.Requested, q => renderQuality.SetTier(q, persist: true));
            // Desktop fullscreen takes precedence, and web fullscreen is used only when the
            // desktop display is unavailable.
            settingsPanel.SetFullscreenHandlers(
                () => DesktopDisplay.Available || WebFullscreen.Available,
                () => DesktopDisplay.Available ? DesktopDisplay.IsFullscreen : WebFullscreen.IsFullscreen,
                () => { if (DesktopDisplay.Available) DesktopDisplay.ToggleFullscreen(); else WebFullscreen.Toggle(); });
            selectionPanel.Bind(() => CurrentView(), desktop.Selection, (kind, payload) => SubmitFromPanel(kind, payload));
            scorePanel.Bind(() => CurrentView());
            // Online matches build rows from the session descriptor. Offline matches use the host
            // and request difficulty, both null when no match context exists.
            scorePanel.SetScoreSource(() => online != null
                ? online.Hud.BuildScoreRows(online.Session.Descriptor)
                : ScoreRows.Build(ctx?.Host, ctx?.Request.Difficulty));
            minimap.Bind(() => CurrentView());
            minimap.SetFogView(fogView);
            minimap.SetCameraView(rtsCamera);
            minimap.SetCameraAction(p => rtsCamera.SetTarget(new Vector3((float)p.X, 0f, (float)p.Z)));
            minimap.SetOrderAction(OrderSelectedMove);
            trainingPanel.Bind(() => ctx?.Host.Training?.Snapshot(),
                () => ctx?.Host.Training?.RequestRestart(),
                LeaveMatch);
            // The retry targets the run id and attempt of the snapshot being shown. Nothing
            // happens without a training source or snapshot.
            trainingPanel.BindRetry(() =>
            {
                var source = ctx?.Host.Training;
                var snapshot = source?.Snapshot();
                if (snapshot != null) source.RequestRetry(snapshot.RunId, snapshot.Attempt);
            });
            // A missing sandbox source or a refused options change shows the localized
            // "unavailable" toast for 3 seconds.
            sandboxPanel.Bind(() => ctx?.Host.Sandbox?.GetOptions(),
                options =>
                {
                    var source = ctx?.Host.Sandbox;
                    if (source == null || !source.TrySetOptions(options))
                        actionBar.ShowToast(LocaleAdapter.Get("unavailable"), 3f);
                },
                () =>
                {
                    var source = ctx?.Host.Sandbox;
                    // A reset the sandbox refuses or cannot receive gives the same 3-second toast.
                    if (source == null || !source.RequestReset())
                        actionBar.ShowToast(LocaleAdapter.Get("unavailable"), 3f);
                },
                LeaveMatch);
            // The count button alternates the spawn count: 1 becomes 5, and any other value
            // becomes 1.
            sandboxPanel.SetSpawnTools(SandboxUnitName,
                () => sandboxUnitIndex++,
                () => sandboxCount,
                () => sandboxCount = sandboxCount == 1 ? 5 : 1,
                () => SandboxSpawnSelected(SandboxSpawnSide.Own),
                () => SandboxSpawnSelected(SandboxSpawnSide.Target));
            // Remaining blitz time reads 0 when no match is running, and replay reuses the lobby
            // replay path.
            blitzPanel.Bind(() => ctx != null ? ctx.Host.BlitzRemainingSeconds : 0d,
                () => ctx?.Host.ResultCode,
                OnLobbyReplay,
                LeaveMatch);
        }

        /// <summary>
        /// Switches every panel to touch or pointer layout, then recomputes bottom reservations
        /// with the current sidebar state.
        /// </summary>
        private void ApplyTouchLayout(bool touch)
        {
            productionPanel.SetTouchLayout(touch);
            buildPanel.SetTouchLayout(touch);
            selectionPanel.SetTouchLayout(touch);
            minimap.SetTouchLayout(touch);
            scorePanel.SetTouchLayout(touch);
            trainingPanel.SetTouchLayout(touch);
            sandboxPanel.SetTouchLayout(touch);
            blitzPanel.SetTouchLayout(touch);
            lobby.SetTouchLayout(touch);
            settingsPanel.SetTouchLayout(touch);
            profile.SetTouchLayout(touch);
            persistenceView.SetTouchLayout(touch);
            actionBar.SetTouchLayout(touch);
            ApplyBottomReservations(touch, productionPanel.SidebarCollapsed);
        }

        /// <summary>
        /// The right reservation is 8 when the sidebar is collapsed, otherwise the sidebar width
        /// plus 8. For example, a width of 240 gives 248. The left reservation is the minimap's
        /// reserved width, and the action bar also avoids the minimap's top edge.
        /// </summary>
        private void ApplyBottomReservations(bool touch, bool sidebarCollapsed)
        {
            float right = sidebarCollapsed ? 8f : HudSidebarLayout.SidebarWidth(touch) + 8f;
            selectionPanel.SetBottomReservations(minimap.ReservedWidth, right);
            actionBar.SetReservations(minimap.ReservedWidth, right, minimap.TopEdge);
        }

        /// <summary>
        /// Sprites are keyed as "kind:id", so kind "upgrade" with id "armor" looks up
        /// "upgrade:armor". Units and buildings instead map the id through the current faction's
        /// icon keys, and each candidate key is prefixed with the kind. A null kind or id, or a
        /// missing entry, gives null.
        /// </summary>
        private Sprite ResolveIcon(string kind, string id)
        {
            if (kind == null || id == null) return null;
            // Unit and building ids resolve through the faction's own icon keys.
            if (kind == "unit" || kind == "building")
                return UnitIconKeys.Resolve(CurrentHumanFaction(), id, key =>
                    spriteIndex.TryGetValue(kind + ":" + key, out var s) ? s : null);
            return spriteIndex.TryGetValue(kind + ":" + id, out var sprite) ? sprite : null;
        }

        private Faction CurrentHumanFaction()
        {
            // Any exception while reading session or host state falls back to Vanguard, so icon
            // lookup never throws.
            try
            {
                var descriptor = online?.Session?.Descriptor;
                if (descriptor != null)
                {
                    foreach (var slot in descriptor.Roster)
                    {
                        if (slot.Owner == online.Session.OwnOwner) return slot.Faction;
                    }
                    // In an online session with no roster slot for the local owner, the result is
                    // Vanguard and the offline host faction is not consulted.
                    return Faction.Vanguard;
                }
                // Offline, the faction comes from the running host. Without a match context or
                // host, it falls through to Vanguard.
                if (ctx != null && ctx.Host != null) return ctx.Host.HumanFaction;
            }
            catch (Exception) { }
            return Faction.Vanguard;
        }

        /// <summary>
        /// Closures call this rather than capturing currentView's value, so they always see the
        /// latest projection.
        /// </summary>
        private ViewProjection CurrentView()
        {
            return currentView;
        }

        /// <summary>
        /// True when any garrison-structure footprint rectangle, widened
        /// by two units, contains the world point.
        /// </summary>
        public static bool IsGarrisonPoint(ViewProjection view, WorldPosition point)
        {
            // A non-finite point or missing garrison list is never a hit, and null entries are
            // skipped. Example: center (10, 20) with size 6 by 4 accepts X from 5 to 15 and Z from
            // 16 to 24, which is half the size plus 2 on each axis.
            if (view?.Garrisons == null || !point.IsFinite) return false;
            for (int i = 0; i < view.Garrisons.Count; i++)
            {
                var g = view.Garrisons[i];
                if (g == null) continue;
                if (Math.Abs(point.X - g.Center.X) <= g.SizeX * 0.5 + 2.0 &&
                    Math.Abs(point.Z - g.Center.Z) <= g.SizeZ * 0.5 + 2.0) return true;
            }
            return false;
        }

        /// <summary>0 outside, 1 intact deck, 2 cut water.</summary>
        public static int BridgePointState(ViewProjection view, WorldPosition point)
        {
            // Uses the same half-size-plus-2 margin as garrisons. The first bridge whose box
            // contains the point decides the result, so overlapping bridges resolve in list order.
            if (view?.Bridges == null || !point.IsFinite) return 0;
            foreach (var bridge in view.Bridges)
            {
                if (bridge == null) continue;
                if (Math.Abs(point.X - bridge.Center.X) <= bridge.SizeX * 0.5 + 2.0 &&
                    Math.Abs(point.Z - bridge.Center.Z) <= bridge.SizeZ * 0.5 + 2.0)
                    return bridge.Destroyed ? 2 : 1;
            }
            return 0;
        }

        /// <summary>Base alert feedback: localized title + map focus and warning cue.</summary>
        private void PresentBaseAlert(Alert alert)
        {
            // Only base alerts that carry a position are presented. Their unscaled time and
            // position are kept in fields before the minimap, markers and banner react.
            if (!AlertMonitor.IsBaseAlert(alert.CueId) || alert.Position == null) return;
            WorldPosition p = alert.Position.Value;
            lastBaseAlertAt = UnityEngine.Time.unscaledTime;
            lastBaseAlertPosition = p;
            minimap?.ShowAlert(p);
            orderMarkers?.NotifyAlert(p);
            string cue = LocaleBindings.CueAlertText(alert.CueId);
            // When the cue has no localized text, the generic "base under attack" string is used.
            if (string.IsNullOrEmpty(cue)) cue = LocaleAdapter.Get("baseUnderAttack");
            // The key hint suffix is Romanian when the locale is Ro and English otherwise.
            baseAlertBanner?.Show(cue + (LocaleAdapter.CurrentLocale == UiLocale.Ro ? " — SPAȚIU / CLICK" : " — SPACE / CLICK"), p);
        }

        private void OnLobbyStart(MatchKind kind, string biome, int seed, string difficulty)
        {
            // The out variable request stays in scope after the if, so it is also what gets
            // checked below.
            if (MatchFactory.TryNormalize(kind, biome, seed, difficulty, out var request))
            {
                request.IonStorms = lobby.IonStormsEnabled;
                // Training always pins both sides to Vanguard and ignore the lobby's faction
                // choices.
                request.HumanFaction = kind == MatchKind.Training ? Faction.Vanguard : lobby.HumanFaction;
                // For non-training matches, the AI faction is resolved by the lobby from the match
                // seed.
                request.AiFaction = kind == MatchKind.Training ? Faction.Vanguard : lobby.ResolveAiFaction(seed);
            }
            var normalizedRequest = request;
            // A failed normalization leaves no request, and a refused BeginMatch also counts as
            // not started. In both cases the lobby stays open with an empty refusal message.
            bool started = normalizedRequest != null && BeginMatch(normalizedRequest);
            if (!started)
            {
                lobby.ShowStartRefused(string.Empty);
                return;
            }
            lobby.Hide();
        }

        private void OnLobbyReplay()
        {
            // Keep the selected map when the host can still name it.
            MatchRequest request = lastRequest;
            // With no earlier match to repeat, replay falls back to returning to the lobby.
            if (request == null)
            {
                OnLobbyReturn();
                return;
            }
            if (ctx != null && ctx.Host.Kind == MatchKind.Blitz)
            {
                // Blitz replays are rebuilt from the host's captured biome and difficulty. If
                // capture or normalization fails, the previous request is kept.
                var metadata = ctx.Host.CaptureBlitzReplay();
                if (metadata != null && MatchFactory.TryNormalize(
                    MatchKind.Blitz, metadata.Biome, NewSeed(), metadata.Difficulty, out var blitzRequest))
                    request = blitzRequest;
            }
            // Every replay runs with a fresh seed, so it repeats the settings but not the exact
            // match.
            if (!BeginMatch(request.WithSeed(NewSeed())))
            {
                lobby.ShowStartRefused(string.Empty);
                return;
            }
            lobby.Hide();
        }

        private void OnLobbyReturn()
        {
            // Teardown runs in this order: the online session ends, the online result state is
            // cleared and hidden, the match ends, then the lobby shows with the "PeaceTime" music.
            EndOnline(false);
            onlineResultShown = false; onlineResultStamp = null;
            onlineProgress?.Hide();
            lobby.SetOnlineProfileContext(false);
            EndMatch();
            lobby.ShowLobby();
            audioManager.PlayMusic("PeaceTime");
        }

        /// <summary>Fresh positive session seed for a repeated match.</summary>
        private int NewSeed()
        {
            // Random.Next excludes its upper bound, so seeds range from 1 to int.MaxValue - 1 and
            // are never zero or negative.
            return seedRng.Next(1, int.MaxValue);
        }
    }
}
