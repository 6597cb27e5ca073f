/*
 * Runs one local match on the bootstrap shell. BeginMatch builds a MatchContext of host-backed
 * views and wires the panels and input to it. Update advances the host each frame and fans its
 * feed out to rendering, audio, alerts and the HUD, and EndMatch tears everything down again. The
 * ctx field holds the current match. Several methods copy it to a local and compare it again after
 * host or mode calls, because those calls can rebind or end the match while they run.
 * BindMatchScoped reruns whenever the host's Generation moves past the context's BoundGeneration.
 * Match end goes through HandleMatchEnded, which awards once per generation, and then
 * ShowResultAndEnd.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using QuariRen.Core;
using QuariRen.Hosting;
using QuariRen.Input;
using QuariRen.Platform;
using QuariRen.Presentation;
using QuariRen.UI;

namespace QuariRen.Bootstrap;

public sealed partial class PlayableSliceBootstrap : MonoBehaviour, IVolumeSink
{
    /// <summary>
    /// Returns false when the factory refuses the request. By then the online session and any
    /// previous local match have already been ended, so a refusal leaves the shell with no active
    /// match.
    /// </summary>
    private bool BeginMatch(MatchRequest request)
    {
        // Online and local matches are mutually exclusive sessions on this
        // shell: leave any online session before a local match starts.
        EndOnline(leaveRoom: true);
        onlineResultShown = false;
        onlineResultStamp = null;
        lobby.SetOnlineProfileContext(false);
        // Tearing down a previous local match here keeps its consumers, input bindings and
        // materials from carrying over into the new context.
        EndMatch();
        // The blueprint feeds the map, fog and minimap set-up below; reason is only used for the
        // warning log.
        var host = MatchFactory.TryCreateHost(request, BasicCommanderDriver.Create, out var blueprint, out var reason);
        if (host == null)
        {
            Debug.LogWarning($"[CC M3] Match start refused ({request.Kind}, {request.Biome}): {reason}");
            return false;
        }
        var context = new MatchContext
        {
            Host = host,
            Blueprint = blueprint,
            Request = request,
            Alerts = new AlertMonitor(host.HumanOwner),
        };
        // The producer resolver reads the production panel's active tab lazily on each resolve,
        // falling back to Construction while the panel is absent, so the tab chosen later still
        // steers which building produces.
        context.Producer = new ProducerResolver(host, SelectedOwnBuilding, () => productionPanel != null ? productionPanel.ActiveTab : HudSidebarTab.Construction);
        context.Economy = new HostEconomyView(host);
        context.BuildMenu = new HostBuildMenuView(host);
        // Production and Train take the resolver's Resolve delegate rather than a fixed building,
        // so every Refresh follows whichever building the resolver currently picks.
        context.Production = new HostProductionView(host, context.Producer.Resolve);
        context.Train = new HostTrainMenuView(host, context.Producer.Resolve);
        context.Refusals = new HostRefusalFeed(host);
        context.Placement = new PlacementMode(host);
        context.Placement.Configure(rtsCamera, uiCapture, litTemplate);
        ConfigurePlacementTouch(context.Placement);
        context.Target = new TargetMode(host);
        context.Target.Configure(rtsCamera, uiCapture);
        context.Actions = new HostActionIngress(host, context.Placement);
        context.SelectedBuilding = new SelectedBuildingView(host, SelectedOwnBuilding, CurrentView);
        context.SelectionHost = new SelectionHostView(host.HumanOwner, CurrentView);

        // ctx must be set before BindMatchScoped and the lambdas below run, because they all read
        // the field rather than the local.
        ctx = context;
        lastRequest = request;
        // The Rebound subscription is removed in EndMatch before the host is retired; OnRebound
        // rebinds every match-scoped consumer.
        host.Rebound += OnRebound;
        entityView.SetGridSize(blueprint.GridSize);
        entityView.SetAirRenderHeight(host.AirRenderHeight);
        // Harvester cargo state is local view state only: presentation never
        // writes gameplay.
        entityView.SetHarvestingPredicate(IsOwnHarvesterHarvesting);
        entityView.SetHarvesterCargoPredicate(OwnHarvesterCargoFraction);
        fogView.SetMapSize(blueprint.MapWidth, blueprint.MapHeight);
        minimap.SetBlueprint(blueprint);
        minimap.SetHostView(context.SelectionHost);
        minimap.SetEconomyView(context.Economy);

        selectionPanel.SetHostView(context.SelectionHost);
        economyHud.Bind(context.Economy);
        // Choosing a building cancels any pending target mode first, so target and placement modes
        // are never armed together.
        buildPanel.Bind(context.BuildMenu, id => { context.Target.Cancel(); context.Actions.RequestPlaceBuilding(id); });
        buildPanel.SetEconomyView(context.Economy);
        buildPanel.SetIconResolver(ResolveIcon);
        // Producing uses the train view's active building while cancelling uses the production
        // view's active building, so each action follows the adapter whose queue it acts on.
        productionPanel.Bind(context.Production, context.Train,
            unit => context.Actions.RequestProduceUnit(context.Train.ActiveBuildingId, unit),
            (idx, unit) => context.Actions.RequestCancelProduction(context.Production.ActiveBuildingId, idx, unit));
        productionPanel.BindBuildingActions(context.SelectedBuilding.Get,
            key => context.Actions.Submit(CommandKind.SellBuilding, CommandPayload.Entity(key)),
            key => context.Actions.Submit(CommandKind.RepairBuilding, CommandPayload.Entity(key)));
        productionPanel.SetEconomyView(context.Economy);
        productionPanel.SetIconResolver(ResolveIcon);
        settingsPanel.SetLeaveAction(LeaveMatch);

        // Runs only after every view above exists, since it refreshes the adapters and binds
        // input, map and the first view against this context.
        BindMatchScoped();
        SetHudVisible();
        // A value of -1 means the first training step reported by TickTelemetry always differs
        // from it and gets tracked.
        lastTrainingStep = -1;
        telemetry?.ResetFpsWindow();
        // A null biome or difficulty is sent as an empty string; factions are sent lowercased.
        telemetry?.Track("match_start", "mode", ModeName(request.Kind), "online", false,
            "biome", request.Biome ?? string.Empty, "diff", request.Difficulty ?? string.Empty,
            "fac", request.HumanFaction.ToString().ToLowerInvariant(),
            "aifac", request.AiFaction.ToString().ToLowerInvariant(),
            "tier", TierName(), "touch", touchLayout);
        return true;
    }

    /// <summary>
    /// The single end of a local match: remove owned interactive state,
    /// retire the host, then clear every match-scoped consumer.
    /// </summary>
    private void EndMatch()
    {
        // Release possession before the match context is torn down and
        // before entity instances below are wiped.
        ExitPossession();
        // With no local match, only the possession exit above has any effect.
        if (ctx == null)
        {
            return;
        }
        var match = ctx;
        // Telemetry runs before ctx is cleared and the host retired, because it reads the host's
        // phase, outcome and elapsed time.
        TrackLocalMatchEnd(match);
        // ctx is cleared before Retire, so any code reached during teardown that checks ctx finds
        // no active match; OnRebound in particular then skips rebinding.
        ctx = null;
        match.Host.Rebound -= OnRebound;
        match.Host.Retire();
        match.Placement.Dispose();
        match.Target.Cancel();
        controller?.UnbindMatch();
        // Each unbind is guarded separately so that one failing binding cannot stop the rest of
        // the teardown.
        try { if (touch != null && touch.IsBound) touch.Unbind(); } catch { }
        try { if (desktop.IsBound) desktop.Unbind(); } catch { }
        try { entityView.ResetAll(); } catch (Exception ex) { Debug.LogException(ex); }
        try { if (mapView.IsBound) mapView.Unbind(); } catch (Exception ex) { Debug.LogException(ex); }
        ResetMatchScopedConsumers();
        // Match lifecycle: discard the retired match's impact and shake
        // state so nothing crosses into the next match.
        impacts.ResetMatchLifecycle();
        if (cameraShake != null)
        {
            cameraShake.ResetShake();
        }
        audioManager.ResetMatchLifecycle();
        currentView = null;
        lastFeed = -1;
        // Materials recorded for this match are destroyed and the list emptied, so none survive
        // into the next match.
        foreach (var material in matchMaterials)
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
        matchMaterials.Clear();
        // The leave action is removed so the settings panel cannot call LeaveMatch once no match
        // is running.
        settingsPanel.SetLeaveAction(null);
        SetHudVisible();
    }

    /// <summary>
    /// Fired by the host's Rebound event; this rebinds only while a local match is active.
    /// </summary>
    private void OnRebound()
    {
        if (ctx != null)
        {
            BindMatchScoped();
        }
    }

    private void PresentIonStorm(ViewProjection view)
    {
        // A null view, a null storm or an inactive storm all count as no storm, so losing the view
        // after a storm was shown produces the passed bulletin.
        bool storm = view != null && view.Storm != null && view.Storm.Active;
        // Edge detection: with ionStormShown false and a storm active, the signals fire once; on
        // later frames storm equals ionStormShown and this returns early.
        if (storm == ionStormShown)
        {
            return;
        }
        ionStormShown = storm;
        // One transition per storm edge, never per frame: a bulletin, an
        // alarm on onset, and the environment and effects follow the state.
        // Nothing here mutates simulation.
        bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
        string bulletin = storm
            ? (ro ? "Furtună de cristale! Radar bruiat, aeronavele rămân la sol."
                  : "Crystal storm approaching! Radar jammed, aircraft grounded.")
            : (ro ? "Furtuna de cristale a trecut." : "Crystal storm has passed.");
        // Each signal has its own guard, so a failing bulletin or cue still lets the environment
        // and effects switch state.
        try { commandFeedback?.Show(bulletin); } catch (Exception ex) { Debug.LogException(ex); }
        try
        {
            if (storm)
            {
                audioManager?.PlayCue("KlaxonAlarm");
            }
        }
        catch (Exception ex) { Debug.LogException(ex); }
        try { environmentController?.SetIonStorm(storm); }
        catch (Exception ex) { Debug.LogException(ex); }
        try { ionStormEffects?.SetActive(storm); }
        catch (Exception ex) { Debug.LogException(ex); }
    }

    /// <summary>
    /// Called from both EndMatch and every BindMatchScoped. It clears ionStormShown without
    /// emitting a transition, so a storm still active after a rebind is announced again.
    /// </summary>
    private void ResetMatchScopedConsumers()
    {
        ionStormShown = false;
        ionStormEffects?.ResetMatchLifecycle();
        healthBarRenderer?.ResetMatchLifecycle();
        garrisonView?.ResetMatchLifecycle();
        mapControlView?.ResetMatchLifecycle();
        orderMarkers?.ResetMatchLifecycle();
        baseAlertBanner?.Clear();
        lastBaseAlertAt = -100f;
        lastBaseAlertPosition = null;
        audioFeedback?.Reset();
        unitAudioLoops?.Reset();
        evaAnnouncer?.Reset();
        // Clear the retained per-frame state of every match-scoped
        // consumer and presentation panel.
        environmentController?.ResetMatchLifecycle();
        economyHud.ResetMatchLifecycle();
        buildPanel.ResetMatchLifecycle();
        productionPanel.ResetMatchLifecycle();
        selectionPanel.ResetMatchLifecycle();
        scorePanel.ResetMatchLifecycle();
        minimap.ResetMatchLifecycle();
        fogView.ResetMatchLifecycle();
        trainingPanel.ResetMatchLifecycle();
        sandboxPanel.ResetMatchLifecycle();
        blitzPanel.ResetMatchLifecycle();
        actionBar.ResetMatchLifecycle();
        markers.ResetMatchLifecycle();
        lastTopInset = -1f;
        lastPlacementShown = null;
    }

    /// <summary>
    /// Expects ctx to be non-null. It records the host generation that Update compares against, and
    /// resets the per-bind result, training, selection and music flags.
    /// </summary>
    private void BindMatchScoped()
    {
        var match = ctx;
        var host = match.Host;
        var stamp = host.Stamp;
        var ingress = host.Ingress;
        match.BoundGeneration = host.Generation;
        // A ResultGeneration of -1 matches no generation, so HandleMatchEnded can award again for
        // the newly bound generation.
        match.ResultGeneration = -1;
        match.ResultShowAt = -1f;
        match.TrainingCompletionTaken = false;
        match.TrainingResult = null;
        match.ReportedSelection = null;
        match.MusicStarted = false;
        BindCount++;
        match.Placement.Cancel();
        match.Target.Cancel();
        match.Alerts.Reset();
        ResetMatchScopedConsumers();
        // The map is rebuilt, and the biome applied to the minimap roads, environment and
        // entities, only when the stamp or blueprint hash differs; otherwise the existing map is
        // kept.
        if (!mapView.Matches(stamp, match.Blueprint.BlueprintHash))
        {
            mapView.Bind(stamp, match.Blueprint, CreateMapStyle(match.Request.Biome));
            minimap?.SetRoads(mapView.Roads);
            environmentController?.SetBiome(match.Request.Biome);
            entityView?.SetBiome(match.Request.Biome);
        }
        // Resource cells are pushed on every bind, and Update then refreshes them every half
        // second from the time scheduled here.
        mapView.UpdateResources(stamp, host.GetResourceCells());
        nextResourceRefresh = Time.unscaledTimeAsDouble + 0.5;
        entityView.Bind(stamp);
        // Entity views ask possession by key so the possessed vehicle is
        // concealed under the avatar.
        entityView.IsPossessedPredicate = key =>
            ctx != null && ctx.Host != null && ctx.Host.Possession != null && ctx.Host.Possession.IsPossessed(key);
        entityView.PossessedPoseResolver = ResolvePossessedPose;
        // The possessed turret's own facing drives that key's turret yaw,
        // and a selected unit may request possession from the selection panel.
        entityView.PossessedTurretResolver = ResolvePossessedTurretForView;
        if (selectionPanel != null) selectionPanel.OnRequestPossession = StartPossession;
        // Possessed FPS movement owns the input while the RTS input router
        // is suppressed.
        desktop.Bind(ingress.Actor, ingress, ingress.MatchUid, ingress.Epoch,
            entityView, rtsCamera, uiCapture);
        // Evaluated on each query, so RTS input stops as soon as the FPS rig reports possession.
        desktop.InputSuppressed = () => fpsCameraRig != null && fpsCameraRig.IsPossessed;
        controller?.BindMatch();
        // Touch input is bound only when enabled and a touchscreen is present; otherwise a binding
        // left from earlier is removed.
        if (touch != null)
        {
            if (enableTouchWhenAvailable && Touchscreen.current != null)
            {
                touch.Bind(ingress.Actor, ingress.MatchUid, ingress.Epoch, entityView, rtsCamera, desktop, uiCapture);
            }
            else if (touch.IsBound)
            {
                touch.Unbind();
            }
        }
        CenterCamera();
        // The first view is taken with includeCombatReadouts: false; lastFeed is set to the current sequence so
        // PresentFeedFrame waits for the next feed change.
        currentView = host.CreateView(includeCombatReadouts: false);
        lastFeed = host.FeedSequence;
        // CreateView may return null; in that case nothing is submitted, and entities appear when
        // PresentFeedFrame sees the next feed change.
        if (currentView != null)
        {
            entityView.Submit(currentView);
        }
        RefreshAdapters();
    }

    /// <summary>
    /// Training matches centre on a finite squad anchor. Exceptions from the anchors are swallowed
    /// and fall back to the first base site owned by the human team. If no site matches, the camera
    /// is left where it is.
    /// </summary>
    private void CenterCamera()
    {
        var host = ctx.Host;
        if (host.Kind == MatchKind.Training && host.Training != null)
        {
            try
            {
                var anchors = host.Training.Anchors();
                if (anchors != null && anchors.Squad.IsFinite)
                {
                    rtsCamera.SetTarget(new Vector3((float)anchors.Squad.X, 0f, (float)anchors.Squad.Z));
                    return;
                }
            }
            catch
            {
            }
        }
        foreach (var site in ctx.Blueprint.BaseSites)
        {
            if (site.TeamId == host.HumanTeam)
            {
                rtsCamera.SetTarget(new Vector3((float)site.Position.X, 0f, (float)site.Position.Z));
                return;
            }
        }
    }

    /// <summary>
    /// Branch order matters. Online leave comes first, then a running Normal or Blitz match is
    /// forfeited, then an already committed result is shown, then a training result. Anything else
    /// returns to the lobby.
    /// </summary>
    private void LeaveMatch()
    {
        if (online != null)
        {
            // The session descriptor's stamp is preferred and the party room's is the fallback;
            // onlineResultShown becomes true only if either supplied a stamp.
            onlineResultStamp = online.Session.Descriptor?.Stamp ?? party.Room?.Descriptor?.Stamp;
            onlineResultShown = onlineResultStamp.HasValue;
            onlineProgress.SetMatchContext(onlineResultStamp);
            lobby.SetOnlineProfileContext(onlineResultShown);
            EndOnline(leaveRoom: true);
            lobby.ShowOnlineLeft();
            return;
        }
        if (ctx == null)
        {
            lobby.ShowLobby();
            return;
        }
        var host = ctx.Host;
        if (host.Kind == MatchKind.Normal || host.Kind == MatchKind.Blitz)
        {
            // If Forfeit returns false, the code falls through to the checks below instead of
            // ending here.
            if (host.Phase == MatchPhase.Running && host.Forfeit())
            {
                HandleMatchEnded(immediate: true);
                return;
            }
        }
        // ResultGeneration equal to the host generation means HandleMatchEnded already applied the
        // award for this generation, so only the display step runs.
        if (host.Phase == MatchPhase.Ended && lastResult != null && ctx.ResultGeneration == host.Generation)
        {
            // An existing committed result: never re-grant (flow idempotence).
            ShowResultAndEnd();
            return;
        }
        // A training result is adopted as lastResult so that ShowResultAndEnd displays it rather
        // than any earlier match's result.
        if (host.Kind == MatchKind.Training && ctx.TrainingResult != null)
        {
            lastResult = ctx.TrainingResult;
            ShowResultAndEnd();
            return;
        }
        OnLobbyReturn();
    }

    /// <summary>
    /// Update calls this on every frame while the phase is Ended. The generation check makes only
    /// the first call per generation do any work.
    /// </summary>
    private void HandleMatchEnded(bool immediate)
    {
        var match = ctx;
        var host = match.Host;
        if (match.ResultGeneration == host.Generation)
        {
            return;
        }
        // Recorded before the kind check, so kinds without awards are also marked handled and do
        // not re-enter.
        match.ResultGeneration = host.Generation;
        if (host.Kind != MatchKind.Normal && host.Kind != MatchKind.Blitz)
        {
            // Only skirmish and blitz matches carry a persistent
            // result: no awards for the other kinds.
            return;
        }
        // The award day is taken from the current UTC date; the result is kept in lastResult for
        // ShowResultAndEnd and LeaveMatch.
        lastResult = AwardFlow.Apply(host, store, AwardFlow.UtcDay(DateTime.UtcNow), canReplay: true);
        bool won = host.Outcome == LocalMatchOutcome.Victory;
        audioManager.PlayCue(won ? "YouWin" : "GameOver");
        evaAnnouncer?.NotifyMatchOutcome(won);
        if (immediate)
        {
            ShowResultAndEnd();
        }
        else
        {
            // A skirmish holds its final state open until an explicit
            // Leave; the other match kinds get a beat.
            match.ResultShowAt = host.Kind == MatchKind.Normal
                ? -1f : Time.unscaledTime + Mathf.Max(0f, resultDelaySeconds);
        }
    }

    private void ShowResultAndEnd()
    {
        // The result is captured before teardown so it is still available for display afterwards.
        var result = lastResult;
        EndMatch();
        if (result != null)
        {
            lobby.ShowResult(result);
        }
        else
        {
            lobby.ShowLobby();
        }
        // The PeaceTime track plays whether the result screen or the lobby is shown.
        audioManager.PlayMusic("PeaceTime");
    }

    private void Update()
    {
        // Browser persistence is ticked independently of the game surface.
        browserPersistence?.Tick();
        // Nothing below runs until startup has completed without failure; only browser persistence
        // ticks before that.
        if (failed || !startupComplete)
        {
            return;
        }
        double nowReal = Time.unscaledTimeAsDouble;
        settings.FlushIfIdle(nowReal);
        // Audio listener: the FPS camera while possessed, else the RTS
        // ground focus.
        bool fpsLive = fpsCameraRig != null && fpsCameraRig.IsPossessed;
        audioManager.SetListenerPosition(
            fpsLive ? fpsCameraRig.CameraPosition : rtsCamera.GroundTarget);
        audioManager.Tick(Time.unscaledDeltaTime);
        impacts.Tick(Time.unscaledDeltaTime);
        UpdateLobbyDiorama();
        // The environment follows the active camera. Read-only presentation;
        // never feeds back into the simulation.
        if (environmentController != null && rtsCamera != null)
        {
            Vector3 camPos = fpsLive ? fpsCameraRig.CameraPosition : rtsCamera.transform.position;
            Vector3 camFwd = fpsLive ? fpsCameraRig.CameraForward : rtsCamera.transform.forward;
            environmentController.FollowCamera(camPos, camFwd);
        }
        TickOnline(nowReal);
        UpdateSoloPause();
        TickTelemetry(nowReal);
        // While an online surface is up without a local match, the persistence indicator is hidden
        // regardless of store state.
        bool detachedResult = ctx == null && (online != null || onlineResultShown
            || signInPanel.IsOpen || partyPanel.IsOpen || onlineProgress.IsOpen);
        try
        {
            persistenceView.SetVisible(!detachedResult && store.Status.State != LocalStoreState.Ready);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        if (online != null)
        {
            return; // the online session owns the shell while attached
        }
        if (ctx == null)
        {
            return;
        }
        var match = ctx;
        var host = match.Host;
        // Rebinding before Advance picks up a generation change made outside the frame; the same
        // check after Advance picks up one caused by Advance itself.
        if (host.Generation != match.BoundGeneration)
        {
            BindMatchScoped();
        }
        // Advance uses scaled Time.deltaTime, so the timeScale of 0 set by UpdateSoloPause freezes
        // the simulation while presentation keeps using unscaled time.
        AdvanceReport report = host.Advance(Time.deltaTime);
        if (report.Status == FrameStatus.Disposed)
        {
            return;
        }
        // Advance can end or replace the match re-entrantly; continuing would drive a retired
        // context.
        if (ctx != match)
        {
            return;
        }
        if (host.Generation != match.BoundGeneration)
        {
            BindMatchScoped();
        }
        // Deposits deplete and respawn; the resource scan is refreshed
        // every half second.
        if (nowReal >= nextResourceRefresh)
        {
            nextResourceRefresh = nowReal + 0.5;
            mapView.UpdateResources(host.Stamp, host.GetResourceCells());
        }
        EnsureTouchBound();
        SwitchToTouchLayoutOnFirstTouch();
        match.Placement.TouchAnchorMode = touchLayout;
        match.Placement.Tick();
        match.Target.Tick();
        RefreshAdapters();
        PresentFeedFrame();
        // Accepted-command acks feed gameplay audio: drain the ring, then
        // reconcile continuous unit loops. The drain is capped per frame so
        // a resumed client never replays an unbounded backlog at once.
        {
            // Acknowledgements beyond 64 stay queued in the host and are drained on later frames.
            int drained = 0;
            const int MaxDrainPerFrame = 64;
            HostAcceptedCommand accepted = default;
            while (drained < MaxDrainPerFrame && host.TryPollAcceptedCommand(out accepted))
            {
                audioFeedback.PlayAccepted(accepted, currentView, host.HumanOwner);
                drained++;
            }
        }
        audioFeedback.PresentSelection(currentView, host.HumanOwner, desktop.Selection);
        unitAudioLoops.Present(currentView, IsOwnHarvesterHarvesting);
        evaAnnouncer?.Present(currentView, host.HumanOwner, new HostEvaStateProvider(match), Time.deltaTime);
        // Storm fade rides the feed clock, not local time. Presentation-only,
        // no sim effect.
        if (currentView != null)
        {
            try
            {
                environmentController?.SetMatchClock(currentView.ServerTime);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
        // Ion-storm state edges map to player-visible signals, once per
        // change.
        PresentIonStorm(currentView);
        PollRefusals();
        UpdateModes();
        if (ctx != match)
        {
            return; // re-entrant rebind/retire inside the mode tick
        }
        UpdateHudCoordination();
        UpdateActionBar();
        HandleHotkeys();
        // Resolve the possession request only after the ack phase above.
        UpdatePossessionState();
        // When the result display is not immediate, this only schedules it; ResultShowAt is then
        // checked below in the same frame.
        if (host.Phase == MatchPhase.Ended)
        {
            HandleMatchEnded(immediate: false);
        }
        // ctx is compared again because the handling above can end the match, and only a positive
        // ResultShowAt is a scheduled display.
        if (ctx == match && match.ResultShowAt > 0f && Time.unscaledTime >= match.ResultShowAt)
        {
            ShowResultAndEnd();
        }
    }

    /// <summary>
    /// Pauses only a local running match while the settings panel is open; online sessions are
    /// never paused here. The time scale and panel change only on a transition.
    /// </summary>
    private void UpdateSoloPause()
    {
        bool wantPause = online == null && ctx != null && ctx.Host != null
            && ctx.Host.Phase == MatchPhase.Running && settingsPanel != null && settingsPanel.IsOpen;
        if (wantPause == soloPaused)
        {
            return;
        }
        soloPaused = wantPause;
        Time.timeScale = wantPause ? 0f : 1f;
        try { settingsPanel?.SetPaused(wantPause); } catch (Exception ex) { Debug.LogException(ex); }
    }

    /// <summary>
    /// Uses onlineOrigin when set, otherwise a fixed origin, with enablement decided by
    /// Telemetry.ShouldEnable. Failures are logged and telemetry stays null, so the later null
    /// checks skip it.
    /// </summary>
    private void StartTelemetry()
    {
        try
        {
            telemetry = new Telemetry(onlineOrigin ?? new Uri("https://api.game.example"), Telemetry.ShouldEnable(developmentOnline));
            telemetry.TrackSessionStart(LocaleAdapter.CurrentLocale == UiLocale.Ro ? "ro" : "en",
                TierName(), touchLayout);
            telemetry.Track("load_done", "secs", Math.Round(Time.realtimeSinceStartupAsDouble, 2));
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Lowercased enum name of the current render tier.
    /// </summary>
    private static string TierName() =>
        RenderQualityController.CurrentTier.ToString().ToLowerInvariant();

    /// <summary>
    /// For example, MatchKind.Blitz becomes "blitz".
    /// </summary>
    private static string ModeName(MatchKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Frames are sampled for a local match, or otherwise for an online session. Training steps are
    /// tracked only when they change and are non-negative, so a null snapshot, which gives -1, is
    /// skipped.
    /// </summary>
    private void TickTelemetry(double nowReal)
    {
        if (telemetry == null)
        {
            return;
        }
        try
        {
            if (ctx != null)
            {
                telemetry.SampleFrame(nowReal, Time.unscaledDeltaTime,
                    ModeName(ctx.Host.Kind), TierName(), soloPaused);
            }
            else if (online != null)
            {
                telemetry.SampleFrame(nowReal, Time.unscaledDeltaTime, "online", TierName(), false);
            }
            if (ctx != null && ctx.Host.Kind == MatchKind.Training && ctx.Host.Training != null)
            {
                var snap = ctx.Host.Training.Snapshot();
                int step = snap != null ? snap.Step : -1;
                if (step != lastTrainingStep && step >= 0)
                {
                    lastTrainingStep = step;
                    telemetry.Track("training_step",
                        "step", step, "secs", Math.Round(ctx.Host.ElapsedSeconds, 1));
                }
            }
            telemetry.Tick(nowReal);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>Logical match-end for telemetry, independent of the award
    /// write.</summary>
    private void TrackLocalMatchEnd(MatchContext c)
    {
        if (telemetry == null || c?.Host == null)
        {
            return;
        }
        try
        {
            var host = c.Host;
            bool ended = host.Phase == MatchPhase.Ended;
            string result = !ended ? "quit"
                : host.Outcome == LocalMatchOutcome.Victory ? "win"
                : host.Outcome == LocalMatchOutcome.Defeat ? "loss"
                : host.Outcome == LocalMatchOutcome.Draw ? "draw" : "none";
            telemetry.Track("match_end",
                "mode", ModeName(host.Kind), "online", false, "result", result,
                "reason", ended ? (host.ResultReason ?? string.Empty) : "left",
                "dur", Math.Round(host.ElapsedSeconds, 1),
                "biome", c.Request?.Biome ?? string.Empty,
                "tstep", host.Kind == MatchKind.Training ? lastTrainingStep : -1);
            telemetry.ResetFpsWindow();
            telemetry.Flush(Time.unscaledTimeAsDouble);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Expects ctx to be non-null; each adapter pulls fresh values from the host.
    /// </summary>
    private void RefreshAdapters()
    {
        var match = ctx;
        match.Economy.Refresh();
        match.BuildMenu.Refresh();
        match.Production.Refresh();
        match.Train.Refresh();
    }

    /// <summary>Present at most one rebuilt feed frame, then fan out the
    /// same-frame impacts, audio, map decals and alerts.</summary>
    private void PresentFeedFrame()
    {
        var match = ctx;
        var host = match.Host;
        long feed = host.FeedSequence;
        if (feed == lastFeed)
        {
            return;
        }
        var view = host.CreateView(includeCombatReadouts: true);
        lastFeed = feed;
        if (view == null)
        {
            return;
        }
        currentView = view;
        ProjectionsPresented++;
        entityView.Submit(view);
        // Human-relevant possession state from committed feed truth.
        PresentPossessionFeedback(view);
        PresentPossessionAwareness(view);
        var abilities = FeedFanout.Abilities(view, host.HumanOwner);
        impacts.Present(view, abilities, FeedFanout.Support(view));
        mapView.PresentDecals(view);
        audioManager.Present(view, abilities);
        // MusicStarted is cleared on each bind, so the start music, ambience and cue play on the
        // first presented frame after every bind.
        if (!match.MusicStarted)
        {
            match.MusicStarted = true;
            audioManager.PlayMusic("PeaceTime");
            // The "arctic" biome gets Snow ambience and every other biome gets Wind.
            audioManager.SetAmbience(match.Request.Biome == "arctic" ? "Snow" : "Wind", 1f);
            audioManager.PlayCue("GameStart");
        }
        markers.SyncCrates(view);
        // Alerts (including energy consumption above production) ride the
        // same feed frame as the impacts they relate to.
        bool powerShort = match.Economy.IsAvailable &&
            match.Economy.EnergyConsumed > match.Economy.EnergyProduced &&
            match.Economy.EnergyConsumed > 0d;
        IReadOnlyList<Alert> alerts = match.Alerts.Process(view, powerShort);
        for (int i = 0; i < alerts.Count; i++)
        {
            var alert = alerts[i];
            PresentBaseAlert(alert);
            audioManager.PlayCue(alert.CueId, alert.Position != null
                ? new Vector3((float)alert.Position.Value.X, 0f, (float)alert.Position.Value.Z) : null);
            string text = alert.CueId == "LowPower" ? LocaleAdapter.Get("lowPower") : LocaleBindings.CueAlertText(alert.CueId);
            // The FPS HUD shows only base alerts, and only while the rig is possessed and carries
            // an FpsHud.
            if (!string.IsNullOrEmpty(text) && AlertMonitor.IsBaseAlert(alert.CueId) && fpsCameraRig != null && fpsCameraRig.IsPossessed && fpsCameraRig.TryGetComponent<FpsHud>(out var fpsHud))
            {
                fpsHud.ShowAlert(text);
            }
            // TryTakeText decides from the current time whether this cue's toast may show now, so
            // the same alert can raise its cue without a toast.
            if (!string.IsNullOrEmpty(text) && match.Alerts.TryTakeText(alert.CueId, Time.unscaledTimeAsDouble))
            {
                actionBar.ShowToast(text, 3f);
            }
        }
    }

    /// <summary>
    /// At most four salvage events and four refusals are handled per frame; the rest stay queued
    /// for later frames.
    /// </summary>
    private void PollRefusals()
    {
        double salvageReward = 0d;
        for (int i = 0; i < 4; i++)
        {
            if (ctx.Host == null || !ctx.Host.TryPollSalvage(out salvageReward))
            {
                break;
            }
            bool roSalvage = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            // The reward is truncated to an integer, so 37.9 is shown as +37.
            actionBar?.ShowToast(roSalvage ? "+" + ((int)salvageReward) + " recuperare din epavă" : "+" + ((int)salvageReward) + " salvage", 3f);
            audioManager?.PlayCue("CashRegister");
        }
        for (int i = 0; i < 4; i++)
        {
            if (!ctx.Refusals.TryPollRefusal(out var refusal, out var source))
            {
                break;
            }
            if (commandFeedback != null)
            {
                commandFeedback.Show(refusal);
            }
            var text = LocaleAdapter.GetRefusalText(refusal);
            if (!string.IsNullOrEmpty(text))
            {
                actionBar.ShowToast(text, 3f);
            }
            if (refusal == SafeRefusal.InsufficientCredits)
            {
                evaAnnouncer?.NotifyLowFundsRefusal();
            }
            audioManager.PlayCue("UiDenied");
        }
    }
}
