/*
 * Tears down online and local matches and routes HUD, settings, sandbox, training and camera
 * callbacks to whichever match is active. The `online` field holds the online room state and `ctx`
 * holds the local match. Where both could apply, as in placement preview, the online one is used
 * first. `EndOnline` clears `online` before it closes the session and unbinds input, views and
 * audio, so anything that runs during that teardown sees no online match. `OnDestroy` runs that
 * same teardown and then disposes the longer-lived services. The nested classes hold the per-match
 * references that these callbacks read.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Hosting;
using QuariRen.Platform;
using QuariRen.Presentation;
using QuariRen.UI;
using UnityEngine;

namespace QuariRen.Bootstrap
{
    public sealed partial class PlayableSliceBootstrap : MonoBehaviour, IVolumeSink
    {
        /// <summary>
        /// Starts as an empty array rather than null, so code that walks the entries works even
        /// when none are assigned in the inspector.
        /// </summary>
        [SerializeField]
        private SpriteEntry[] sprites = Array.Empty<SpriteEntry>();

        [Header("Options")]
        [Tooltip("Bind TouchActions as soon as a Touchscreen device exists (it registers late on Android).")]
        [SerializeField]
        private bool enableTouchWhenAvailable = true;

        [SerializeField]
        private float resultDelaySeconds = 2.5f;

        /// <summary>
        /// These materials are owned by this component: `EndOnline` destroys each one and then
        /// empties the list.
        /// </summary>
        private readonly List<Material> matchMaterials = new();
        /// <summary>
        /// The ordinal comparer makes sprite lookups case-sensitive and independent of culture.
        /// </summary>
        private readonly Dictionary<string, Sprite> spriteIndex = new(StringComparer.Ordinal);
        private readonly List<long> idScratch = new();
        private readonly HashSet<EntityKey> ownUnitScratch = new();

        private bool hudVisible = true;
        private int lastTrainingStep = -1;
        private float lastBaseAlertAt = -100f;
        private int selectionCacheFrame = -1;
        private readonly HashSet<QuariRen.Core.EntityKey> selectionCache = new();
        private long lastFeed = -1;
        private float lastTopInset = -1f;

        /// <summary>
        /// Only ever holds 1 or 5, the two values `ToggleSandboxCount` switches between.
        /// </summary>
        private int sandboxCount = 1;
        /// <summary>
        /// Written as `System.Random` because both `System` and `UnityEngine` are imported, and a
        /// bare `Random` would be ambiguous.
        /// </summary>
        private readonly System.Random seedRng = new();

        /// <summary>Leaves the online room (if any): detaches the session and tears down the match bindings.</summary>
        private void EndOnline(bool leaveRoom)
        {
            // Possession must not survive the online exit.
            if (fpsCameraRig != null && fpsCameraRig.IsPossessed)
            {
                ExitPossession();
            }

            // Cleared before the null check below, so a pending possession is dropped even when
            // there is no online context.
            pendingOnlinePossession = null;

            // The context is kept in a local so that the field can be cleared first while its
            // session, modes and target are still reached for teardown.
            var leaving = online;
            if (leaving == null)
            {
                return;
            }

            // Analytics match_end at this one leave point. Isolated so a telemetry
            // fault cannot block the leave.
            try
            {
                // Arguments alternate key and value. With no recorded result this sends result
                // "quit" and reason "left"; with a result it sends that result and reason "ended".
                // The duration is rounded to one decimal, so 73.46 seconds becomes 73.5.
                telemetry?.Track("match_end", new object[] {
                    "mode", party.Room?.Mode ?? "online",
                    "online", true,
                    "result", onlineEndResult ?? "quit",
                    "reason", onlineEndResult != null ? "ended" : "left",
                    "dur", Math.Round(Time.unscaledTimeAsDouble - onlineStartedAt, 1)
                });
                telemetry?.ResetFpsWindow();
                // Flush now so the match events are on their way even if the player
                // closes the page right after leaving.
                telemetry?.Flush(Time.unscaledTimeAsDouble);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            // Reset after tracking so the next online match starts without an end result.
            onlineEndResult = null;

            // Cleared before closing and unbinding, so callbacks such as `PreviewPlacementAt` or
            // `BuildScoreRows` that fire during teardown fall back to the local context.
            online = null;
            leaving.Session.Receipt = null;
            // The close is not awaited here; its task is kept in `onlineClosing`. `leaveRoom` is
            // passed straight through, and `OnDestroy` passes false.
            onlineClosing = leaving.Session.CloseAsync(leaveRoom);
            leaving.Placement?.Dispose();
            leaving.Target?.Cancel();
            controller?.UnbindMatch();
            desktop.Unbind();
            // A missing touch binder counts as not bound, so `Unbind` is only called on an
            // existing, bound instance.
            if (touch?.IsBound ?? false)
            {
                touch.Unbind();
            }

            entityView.ResetAll();
            if (mapView.IsBound)
            {
                mapView.Unbind();
            }

            ResetMatchScopedConsumers();
            impacts.ResetMatchLifecycle();
            audioManager.ResetMatchLifecycle();
            currentView = null;
            // The null check skips entries Unity already reports as destroyed. `Destroy` takes
            // effect at the end of the frame, which is why the list can be cleared right after.
            foreach (var material in matchMaterials)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }

            matchMaterials.Clear();
            // Removing the leave action keeps the settings panel from offering a leave once no
            // online match is active.
            settingsPanel.SetLeaveAction(null);
            SetHudVisible();
        }

        /// <summary>
        /// `Time.timeScale` is global, so a solo pause is undone first. The flag and store flush
        /// come before the match teardown. Each match teardown and each later dispose that may
        /// throw is wrapped, so one exception does not skip the disposals after it. `ctx` is
        /// cleared last.
        /// </summary>
        private void OnDestroy()
        {
            if (soloPaused)
            {
                soloPaused = false;
                Time.timeScale = 1f;
            }
            telemetry?.Dispose();
            controller?.UnbindMatch();
            startupDisposed = true;
            FlushStore();
            browserPersistence?.Dispose();
            // Passes false, so the session is closed without asking to leave the room.
            try { EndOnline(false); } catch { /* teardown must not mask destroy cleanup */ }
            try { EndMatch(); } catch { /* teardown must not mask destroy cleanup */ }
            party?.Dispose();
            onlineProgress?.Hide();
            onlineHttp?.Dispose();
            onlineProgressHttp?.Dispose();
            identity?.Dispose();
            try { impacts?.Dispose(); } catch { /* teardown must not mask destroy cleanup */ }
            try { unitAudioLoops?.Dispose(); } catch { /* teardown must not mask destroy cleanup */ }
            ctx = null;
        }

        private void OnUnitShot(EntityKey key)
        {
            entityView.NotifyShot(key);
        }

        private void AddCameraTrauma(Vector3 pos, float amount)
        {
            if (cameraShake != null)
            {
                cameraShake.AddTrauma(amount, pos);
            }
        }

        private void PreviewPlacementAt(Vector2 point)
        {
            // An active online match wins; the local match is used only when there is no online
            // context.
            var placement = online?.Placement ?? ctx?.Placement;
            if (placement == null)
            {
                return;
            }

            placement.PreviewAtScreen(point);
        }

        private int CurrentViewerTeam()
        {
            // Team 1 is used when no view has been received yet.
            return currentView != null ? currentView.ViewerTeam : 1;
        }

        /// <summary>
        /// Linear scan of the current view's trucks. It returns 0 when there is no view, no truck
        /// list or no truck with this key.
        /// </summary>
        private double SupplyTruckRadius(EntityKey key)
        {
            var trucks = CurrentView()?.SupplyTrucks;
            if (trucks != null)
            {
                foreach (var truck in trucks)
                {
                    if (truck != null && truck.Truck.Equals(key))
                    {
                        return truck.Radius;
                    }
                }
            }

            return 0d;
        }

        private EntityKey? HoveredEntity()
        {
            if (hoverHint == null)
            {
                return null;
            }

            return hoverHint.HoveredKey;
        }

        private void SpawnTrack(Vector3 p, float yaw, float width)
        {
            if (mapView != null)
            {
                mapView.SpawnTrack(p, yaw, width);
            }
        }

        private Faction FactionForEntity(ViewEntityDto dto)
        {
            return entityView.FactionFor(dto);
        }

        /// <summary>
        /// Only an online session has a roster to search. For a local match, or for an owner not in
        /// the roster, the result is `default(Faction)`.
        /// </summary>
        private Faction FactionForOwner(long owner)
        {
            var descriptor = online?.Session?.Descriptor;
            if (descriptor != null)
            {
                foreach (var slot in descriptor.Roster)
                {
                    if (slot.Owner == owner)
                    {
                        return slot.Faction;
                    }
                }
            }

            return default;
        }

        private GameObject? FeatureHolder(int index)
        {
            if (mapView == null)
            {
                return null;
            }

            return mapView.GetFeatureHolder(index);
        }

        private bool IsGarrisonAt(WorldPosition point)
        {
            return IsGarrisonPoint(currentView, point);
        }

        private GameObject? BridgeObject(int index)
        {
            if (mapView == null)
            {
                return null;
            }

            return mapView.GetBridgeObject(index);
        }

        private int BridgeStateAt(WorldPosition point)
        {
            return BridgePointState(currentView, point);
        }

        private void NotifyOrderMarker(WorldPosition point, bool attack)
        {
            orderMarkers?.NotifyOrder(point, attack);
        }

        private void FocusCameraOn(WorldPosition p)
        {
            // World X and Z are kept and the height is set to 0, so the camera targets the ground
            // point below the position.
            rtsCamera.SetTarget(new Vector3((float)p.X, 0f, (float)p.Z));
        }

        private void ConfirmPlacementAnchor()
        {
            CurrentPlacement?.ConfirmAnchor();
        }

        private void CancelPlacement()
        {
            CurrentPlacement?.Cancel();
        }

        private void OnSidebarTabChanged(HudSidebarTab tab)
        {
            UpdateBuildPanelVisibility();
        }

        private void OnSidebarCollapsed(bool collapsed)
        {
            buildPanel.SetSidebarCollapsed(collapsed);
            ApplyBottomReservations(touchLayout, collapsed);
        }

        private ProfileDisplaySnapshot BuildProfileSnapshot()
        {
            return LocalPersistenceAdapter.ToProfileSnapshot(store.Status, store.Record, LocaleAdapter.CurrentLocale);
        }

        private void ToggleSettings()
        {
            settingsPanel.SetOpen(!settingsPanel.IsOpen);
        }

        /// <summary>
        /// Once an online result has been shown, the profile button opens the online progress
        /// profile for that match stamp instead of the local profile panel.
        /// </summary>
        private void ToggleProfile()
        {
            if (onlineResultShown)
            {
                onlineProgress.SetMatchContext(onlineResultStamp);
                onlineProgress.ShowProfile();
                return;
            }

            profile.Toggle();
        }

        private LocalStoreStatus CurrentStoreStatus()
        {
            return store.Status;
        }

        private void OnLocaleSelected(string locale)
        {
            settings.SetLocale(locale, Time.unscaledTimeAsDouble);
        }

        private void OnVolumeChanged(AudioGroup group, float volume)
        {
            settings.SetVolume(group, volume, Time.unscaledTimeAsDouble);
        }

        private bool IsAudioGroupMuted(AudioGroup group)
        {
            return audioManager.IsGroupMuted(group);
        }

        private void SetAudioGroupMuted(AudioGroup group, bool muted)
        {
            audioManager.SetGroupMuted(group, muted);
        }

        private string? AudibleTrackTitle()
        {
            if (!audioManager.IsMusicAudible)
            {
                return null;
            }

            return audioManager.CurrentTrackTitle;
        }

        private bool IsMusicSilent()
        {
            return !audioManager.IsMusicAudible;
        }

        private void ToggleMusic()
        {
            // If music is playing audibly or was explicitly stopped, the stopped state is flipped.
            // Otherwise it is neither, so it is started again in its current mode.
            if (audioManager.IsMusicAudible || audioManager.MusicStopped)
            {
                audioManager.ToggleMusicStopped();
                return;
            }

            audioManager.PlayMusic(audioManager.CurrentMusicMode);
        }

        private GraphicsQuality RequestedGraphicsQuality()
        {
            return renderQuality.Requested;
        }

        private void SetGraphicsQuality(GraphicsQuality quality)
        {
            renderQuality.SetTier(quality, true);
        }

        private IReadOnlyList<HudScoreRow> BuildScoreRows()
        {
            // With no online context the local host and difficulty are used, and both are null
            // when no local match exists either.
            if (online == null)
            {
                return ScoreRows.Build(ctx?.Host, ctx?.Request.Difficulty);
            }

            return online.Hud.BuildScoreRows(online.Session.Descriptor);
        }

        private void JumpCameraTo(WorldPosition p)
        {
            rtsCamera.SetTarget(new Vector3((float)p.X, 0f, (float)p.Z));
        }

        private TrainingSnapshot? CurrentTrainingSnapshot()
        {
            return ctx?.Host.Training?.Snapshot();
        }

        private void RestartTraining()
        {
            ctx?.Host.Training?.RequestRestart();
        }

        /// <summary>
        /// Retries exactly the run and attempt of the current snapshot. A non-null snapshot implies
        /// `training` was non-null, which the `!` relies on.
        /// </summary>
        private void RetryTraining()
        {
            var training = ctx?.Host.Training;
            var snapshot = training?.Snapshot();
            if (snapshot != null)
            {
                training!.RequestRetry(snapshot.RunId, snapshot.Attempt);
            }
        }

        private SandboxOptionsDefinition? CurrentSandboxOptions()
        {
            return ctx?.Host.Sandbox?.GetOptions();
        }

        /// <summary>
        /// A toast is shown for three seconds both when there is no sandbox and when the sandbox
        /// rejects the options.
        /// </summary>
        private void ApplySandboxOptions(SandboxOptionsDefinition options)
        {
            var sandbox = ctx?.Host.Sandbox;
            if (sandbox == null || !sandbox.TrySetOptions(options))
            {
                actionBar.ShowToast(LocaleAdapter.Get("unavailable"), 3f);
            }
        }

        private void ResetSandbox()
        {
            var sandbox = ctx?.Host.Sandbox;
            if (sandbox == null || !sandbox.RequestReset())
            {
                actionBar.ShowToast(LocaleAdapter.Get("unavailable"), 3f);
            }
        }

        private void NextSandboxUnit()
        {
            sandboxUnitIndex++;
        }

        private int CurrentSandboxCount()
        {
            return sandboxCount;
        }

        private void ToggleSandboxCount()
        {
            // Switches 1 to 5 and 5 to 1; any other value would become 1.
            sandboxCount = sandboxCount == 1 ? 5 : 1;
        }

        private void SandboxSpawnFriendly()
        {
            SandboxSpawnSelected(SandboxSpawnSide.Own);
        }

        private void SandboxSpawnEnemy()
        {
            SandboxSpawnSelected(SandboxSpawnSide.Target);
        }

        private double BlitzRemainingSeconds()
        {
            // Reports 0 seconds when no local match is running.
            return ctx != null ? ctx.Host.BlitzRemainingSeconds : 0d;
        }

        private string? CurrentResultCode()
        {
            return ctx?.Host.ResultCode;
        }

        /// <summary>
        /// Holds one local match's host, its host-backed views and its input modes. The
        /// null-forgiven fields are expected to be assigned right after construction, before any
        /// callback reads them.
        /// </summary>
        private sealed class MatchContext
        {
            public LocalMatchHost Host = null!;
            public MapBlueprint Blueprint = null!;
            public MatchRequest Request = null!;
            public HostEconomyView Economy = null!;
            public HostBuildMenuView BuildMenu = null!;
            public HostProductionView Production = null!;
            public HostTrainMenuView Train = null!;
            public HostRefusalFeed Refusals = null!;
            public HostActionIngress Actions = null!;
            public PlacementMode Placement = null!;
            public TargetMode Target = null!;
            public ProducerResolver Producer = null!;
            public SelectedBuildingView SelectedBuilding = null!;
            public SelectionHostView SelectionHost = null!;
            public AlertMonitor Alerts = null!;
            public long BoundGeneration;

            public long ResultGeneration = -1;
            public float ResultShowAt = -1f;

            public bool TrainingCompletionTaken;
            public HudLobbyResult? TrainingResult;
            public string? ReportedSelection;
            public bool MusicStarted;
        }

        /// <summary>
        /// Serves energy and superweapon state from the local match context it was built with.
        /// Energy reads give 0 while the economy view is missing or unavailable.
        /// </summary>
        private sealed class HostEvaStateProvider : IEvaStateProvider
        {
            private readonly MatchContext _ctx;

            public HostEvaStateProvider(MatchContext ctx)
            {
                _ctx = ctx;
            }

            public double EnergyProduced
            {
                get
                {
                    if (_ctx?.Economy == null || !_ctx.Economy.IsAvailable)
                    {
                        return 0d;
                    }

                    return _ctx.Economy.EnergyProduced;
                }
            }

            public double EnergyConsumed
            {
                get
                {
                    if (_ctx?.Economy == null || !_ctx.Economy.IsAvailable)
                    {
                        return 0d;
                    }

                    return _ctx.Economy.EnergyConsumed;
                }
            }

            /// <summary>
            /// Each call builds a fresh view from the host with `CreateView(false)`. It returns the
            /// first available ion-strike ability, and falls back to "ion" when that ability has no
            /// name.
            /// </summary>
            public bool TryGetSuperweaponReady(out string? weaponKind)
            {
                weaponKind = null;
                var view = _ctx?.Host?.CreateView(false);
                if (view?.OwnAbilities != null)
                {
                    for (int i = 0; i < view.OwnAbilities.Count; i++)
                    {
                        var ability = view.OwnAbilities[i];
                        if (ability != null && ability.Available && ability.Kind == CommandKind.IonStrike)
                        {
                            weaponKind = ability.Ability ?? "ion";
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Holds one online room's session, HUD adapters, input modes and alert monitor.
        /// `EndOnline` detaches, closes or disposes these through a local reference after the field
        /// is cleared.
        /// </summary>
        private sealed class OnlineContext
        {
            public OnlinePlayableSession Session = null!;
            public OnlineHudAdapters Hud = null!;
            public PlacementMode Placement = null!;
            public TargetMode Target = null!;
            public Networking.RecipientBinding Binding;
            public AlertMonitor Alerts = null!;
            public bool MusicStarted;

            public bool Presented;
            public long FeedRevision = -1;
        }
    }
}
