/*
 * Holds the scene references, owned material templates, fonts, prop prefabs and runtime state that
 * assemble the playable slice, where ctx holds a local match and online holds an online session.
 * This part derives the public state flags from ctx, online and failed, and keeps a once-per-frame
 * cache of selected keys for bar rendering. It also makes sure a single EventSystem drives UI
 * through the Input System, wires desktop and touch input to the selection panel and placement
 * mode, and anchors touch placement inside the safe area. Each LateUpdate after startup refreshes
 * the placement confirm bar, and Panel<T> builds UI children under uiRoot.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;
using QuariRen.Core;
using QuariRen.Hosting;
using QuariRen.Input;
using QuariRen.Presentation;
using QuariRen.UI;
using QuariRen.Platform;
using QuariRen.Networking;

namespace QuariRen.Bootstrap
{
    /// <summary>
    /// Integration root: once wired by <see cref="PlayableSliceSetup"/>, assembles the
    /// complete playable slice.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed partial class PlayableSliceBootstrap : MonoBehaviour, IVolumeSink
    {
        /// <summary>
        /// Owner id for the human side; AiOwner is the separate id for the computer opponent.
        /// </summary>
        public const long HumanOwner = 1001L;

        public const long AiOwner = 2001L;

        [Header("Scene references (wired by PlayableSliceSetup)")]
        [SerializeField]
        private MapView mapView;

        [SerializeField]
        private SliceEntityView entityView;

        [SerializeField]
        private RtsCamera rtsCamera;

        [SerializeField]
        private DesktopActions desktop;

        [SerializeField]
        private TouchActions touch;

        /// <summary>
        /// Not serialized, unlike desktop and touch, so the inspector never supplies it.
        /// </summary>
        private ControllerActions controller;

        private ControllerFocus controllerFocus;

        [SerializeField]
        private AudioManager audioManager;

        [Header("Materials (owned assets; scene references keep their shaders/variants in player builds)")]
        [Tooltip("URP Lit template copied (owned) for map roles, fallbacks and the placement ghost.")]
        [SerializeField]
        private Material litTemplate;

        [Tooltip("Transparent URP Unlit template for FogView (world fog quad).")]
        [SerializeField]
        private Material fogMaterialTemplate;

        [Tooltip("Transparent URP Particles/Unlit material; referenced so EffectPool's Shader.Find target ships in builds.")]
        [SerializeField]
        private Material effectsMaterial;

        [Tooltip("URP Lit ground template with _DETAIL_MULX2 enabled (splat albedo + world detail).")]
        [SerializeField]
        private Material groundMaterial;

        [Tooltip("CC/RiverWater template (animated normals, shore foam).")]
        [SerializeField]
        private Material riverWaterMaterial;

        [Tooltip("Transparent URP Unlit template for crater/scorch ground decals.")]
        [SerializeField]
        private Material groundDecalMaterial;

        [Header("UI media")]
        [SerializeField]
        private Font labelFont;

        [SerializeField]
        private Font bodyFont;

        [SerializeField]
        private Font titleFont;

        [Header("Props")]
        [SerializeField]
        private GameObject rockPrefab;

        [SerializeField]
        private GameObject crystalPrefab;

        [SerializeField]
        private BiomeEnvironmentPalette environmentPalette;

        private double nextResourceRefresh;

        [SerializeField]
        private GameObject crateCreditsPrefab;

        [SerializeField]
        private GameObject crateRepairPrefab;

        [SerializeField]
        private GameObject beaconPrefab;

        private FpsCameraRig fpsCameraRig;

        private FpsTouchControls fpsTouchControls;

        private LocalStore store;

        private SettingsBridge settings;

        private IUiCapture uiCapture;

        private IntentSink intentSink;

        private bool touchLayout;

        private bool failed;

        private bool soloPaused;

        private Telemetry telemetry;

        private string onlineEndResult;

        private double onlineStartedAt;

        private GameObject uiRoot;

        private EconomyHud economyHud;

        private BuildPanel buildPanel;

        private ProductionPanel productionPanel;

        private SelectionPanel selectionPanel;

        private SelectionBoxRenderer selectionBox;

        private CommandFeedback commandFeedback;

        private HoverHint hoverHint;

        private SelectionRingRenderer selectionRingRenderer;

        private VeterancyBadgeRenderer veterancyBadgeRenderer;

        private HealthBarRenderer healthBarRenderer;

        private GarrisonView garrisonView;

        private MapControlView mapControlView;

        private OrderMarkersRenderer orderMarkers;

        private BaseAlertBanner baseAlertBanner;

        /// <summary>
        /// Position of the latest base alert; LastAlertPosition prefers it over other alert sources
        /// while it is younger than BaseAlertPreferSeconds, measured from lastBaseAlertAt.
        /// </summary>
        private WorldPosition? lastBaseAlertPosition;
        /// <summary>
        /// Window in unscaled seconds during which the base alert position wins over the other
        /// alert sources.
        /// </summary>
        public const float BaseAlertPreferSeconds = 10f;

        private IonStormEffects ionStormEffects;

        private ScorePanel scorePanel;

        private SettingsPanel settingsPanel;

        private LobbyPanel lobby;

        private ProfilePanel profile;

        private MinimapPanel minimap;

        private LocalPersistenceView persistenceView;

        private BrowserPersistence browserPersistence;

        private bool startupComplete;

        private bool startupDisposed;

        private TrainingPanel trainingPanel;

        private SandboxPanel sandboxPanel;

        private BlitzPanel blitzPanel;

        private FogView fogView;

        private ActionBar actionBar;

        private PlacementConfirmBar placementBar;

        private WorldMarkers markers;

        private EffectPool effectPool;

        private PrefabFxPool prefabFx;

        private ImpactEffects impacts;

        private GameplayAudioFeedback audioFeedback;

        private UnitAudioLoops unitAudioLoops;

        private EvaAnnouncer evaAnnouncer;

        private EnvironmentController environmentController;

        private RenderQualityController renderQuality;

        private LobbyDiorama lobbyDiorama;

        private bool lobbyDioramaFailed;

        private CameraShake cameraShake;

        private IdentityAdapter identity;

        private OnlineHttpBridge onlineHttp;

        private OnlineHttpBridge onlineProgressHttp;

        private OnlineProgressPanel onlineProgress;

        private MatchStamp? onlineResultStamp;

        private bool onlineResultShown;

        private PartyCoordinator party;

        private PartyPanel partyPanel;

        private SignInPanel signInPanel;

        private OnlineContext online;

        private Task onlineClosing;

        private Task refreshIdentity;

        private Uri onlineOrigin;

        private bool developmentOnline;

        private bool wantsParty;

        private double nextIdentityRefresh;

        private long observedIdentityVersion;

        private MatchContext ctx;

        private ViewProjection currentView;

        private HudLobbyResult lastResult;

        private MatchRequest lastRequest;

        private string lastPlacementShown;

        private int sandboxUnitIndex;

        private bool ionStormShown;

        private EntityKey? pendingOnlinePossession;

        private double pendingOnlinePossessionUntil;

        private long onlineRefusalSerialSeen;

        /// <summary>
        /// Value is in seconds.
        /// </summary>
        private const double OnlinePossessionTimeout = 3d;

        private double nextOnlineReleaseAt;

        // W41: per-frame IsSelectedForBars cache. Rebuilt when frameCount changes.
        private bool IsSelectedForBars(EntityKey key)
        {
            // The first call in a frame rebuilds the set, and later calls that frame only look it
            // up. With 50 health bars drawn in one frame, the selection is read once rather than
            // 50 times.
            if (selectionCacheFrame != Time.frameCount)
            {
                selectionCacheFrame = Time.frameCount;
                selectionCache.Clear();
                // Without desktop actions the cache stays empty, so every key reports unselected.
                if (desktop != null)
                {
                    var units = desktop.Selection.SelectedUnits;
                    for (int i = 0; i < units.Count; i++)
                    {
                        selectionCache.Add(units[i]);
                    }

                    EntityKey? building = desktop.Selection.SelectedBuilding;
                    // The selected building, if any, counts as selected along with the units.
                    if (building.HasValue)
                    {
                        selectionCache.Add(building.Value);
                    }
                }
            }
            return selectionCache.Contains(key);
        }

        public RenderQualityController RenderQuality
        {
            get { return renderQuality; }
        }

        public HostDiagnostics Diagnostics
        {
            // Returns default diagnostics whenever there is no local match, including during an
            // online session.
            get { return ctx == null ? default(HostDiagnostics) : ctx.Host.GetDiagnostics(); }
        }

        public bool IsRunning
        {
            // Counts an online session as running even though ctx is null; failed overrides both
            // contexts.
            get { return (ctx != null || online != null) && !failed; }
        }

        public bool InLobby
        {
            // The lobby is the state where neither a local nor an online context exists.
            get { return ctx == null && online == null && !failed; }
        }

        public bool OnlineJoining
        {
            // An online context that has not yet been presented, with no local match, is read as
            // still joining.
            get { return ctx == null && online != null && !online.Presented && !failed; }
        }

        public long BoundGeneration
        {
            get { return ctx == null ? 0L : ctx.BoundGeneration; }
        }

        public MatchKind? CurrentKind
        {
            get { return ctx == null ? (MatchKind?)null : ctx.Host.Kind; }
        }

        public LocalStoreStatus StoreStatus
        {
            // Null until a store has been assigned.
            get { return store?.Status; }
        }

        public long AlertsRaised
        {
            get { return ctx == null ? 0L : ctx.Alerts.Raised; }
        }

        /// <summary>Count of asset-derived bindings.</summary>
        public long BindCount { get; private set; }

        /// <summary>Final projection frames presented.</summary>
        public long ProjectionsPresented { get; private set; }

        private static void EnsureEventSystem()
        {
            // Reuses the current or any scene EventSystem, so a new one is only created when none
            // exists.
            EventSystem existing = EventSystem.current != null ? EventSystem.current : FindAnyObjectByType<EventSystem>();
            if (existing == null)
            {
                existing = new GameObject("EventSystem").AddComponent<EventSystem>();
            }

            // When no Input System UI module is present, the legacy StandaloneInputModule is
            // removed first, leaving one input module on the object.
            if (existing.GetComponent<InputSystemUIInputModule>() == null)
            {
                StandaloneInputModule old = existing.GetComponent<StandaloneInputModule>();
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old);
                }

                existing.gameObject.AddComponent<InputSystemUIInputModule>();
            }
        }

        private void ConfigureInput()
        {
            // The selection intents return false while no selection panel exists yet, which
            // reports them unhandled instead of throwing. Scoreboard changes only while a local
            // match or online session exists.
            intentSink = new IntentSink()
            {
                Stop = () => selectionPanel != null && selectionPanel.RequestStop(),
                Scatter = () => selectionPanel != null && selectionPanel.RequestScatter(),
                Stance = (UnitStance stance) => selectionPanel != null && selectionPanel.RequestStance(stance),
                Unload = () => selectionPanel != null && selectionPanel.RequestUnload(),
                Ability = () => selectionPanel != null && selectionPanel.RequestAbility(),
                Scoreboard = (open) =>
                {
                    if (scorePanel != null && (ctx != null || online != null))
                    {
                        scorePanel.SetOpen(open);
                    }
                },
                Cancel = HandleCancelIntent,
                ToggleBuild = HandleToggleBuild,
                ToggleUi = () => { hudVisible = !hudVisible; SetHudVisible(); return true; }
            };
            // Dereferences desktop without a null check, so desktop must be wired before this
            // runs; touch is optional and checked below.
            desktop.IntentSink = intentSink;
            desktop.UnitTraits = UnitTraits.Instance;
            // A local match takes precedence here. Online placement or target modes may be null,
            // and a null mode counts as not armed.
            desktop.BuildModeActive = () => ctx != null ? (ctx.Placement.IsArmed || ctx.Target.IsArmed) : (online != null && ((online.Placement?.IsArmed ?? false) || (online.Target?.IsArmed ?? false)));
            desktop.LastAlertPosition = () =>
            {
                // Uses unscaled time, so the window keeps running while time is scaled. With a
                // base alert at 100 s, a query at 105 s returns the base position; at 111 s it
                // falls through to the local match alerts, then online alerts, then the entity
                // view.
                WorldPosition? sticky = Time.unscaledTime - lastBaseAlertAt < BaseAlertPreferSeconds
                    ? lastBaseAlertPosition
                    : null;
                return sticky ?? ctx?.Alerts.LastAlertPosition ?? online?.Alerts.LastAlertPosition ?? entityView.LastAlertPosition;
            };
            if (touch != null)
            {
                touch.LongPressHandler = HandleLongPress;
                // The ghost can be grabbed only while placement is armed in touch anchor mode and
                // the touch position hits it.
                touch.GhostGrab = (pos) =>
                {
                    PlacementMode p = CurrentPlacement;
                    return p != null && p.IsArmed && p.TouchAnchorMode && p.IsGhostHit(pos);
                };
                // Taps are suppressed for as long as anchored touch placement is armed.
                touch.SuppressTaps = () => { PlacementMode p = CurrentPlacement; return p != null && p.IsArmed && p.TouchAnchorMode; };
            }
        }

        private PlacementMode CurrentPlacement
        {
            // The online placement wins whenever an online context exists, unlike BuildModeActive,
            // which checks ctx first.
            get { return online != null ? online.Placement : ctx?.Placement; }
        }

        /// <summary>
        /// Right-side width reserved by the sidebar for the placement anchor band.
        /// </summary>
        private float SidebarRightReserve
        {
            get
            {
                // An open sidebar reserves its own width plus an 8-unit margin, while a collapsed
                // sidebar or missing production panel leaves only the 8-unit margin.
                return productionPanel == null || !productionPanel.SidebarCollapsed
                    ? HudSidebarLayout.SidebarWidth(touchLayout) + 8f
                    : 8f;
            }
        }

        /// <summary>
        /// Touch placement grabs with the canvas scale and anchors inside the screen's safe area.
        /// </summary>
        private void ConfigurePlacementTouch(PlacementMode placement)
        {
            if (placement == null) return;
            // Anchor mode follows the touch layout, so desktop placement keeps it off.
            placement.TouchAnchorMode = touchLayout;
            placement.GrabScale = () => HudResponsiveLayout.CanvasScale;
            placement.TouchAnchorOrigin = () =>
            {
                Rect safe = Screen.safeArea;
                float scale = HudResponsiveLayout.CanvasScale;
                // A zero, NaN or infinite canvas scale falls back to 1 so the divisions below stay
                // finite.
                if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
                {
                    scale = 1f;
                }

                // The anchor is computed in canvas units and converted back to screen pixels. For
                // a 2400x1080 safe area at scale 2, the layout sees 1200x540, and the returned
                // anchor is doubled and offset by the safe-area origin. The sidebar reserve is
                // passed in the same canvas units.
                Vector2 anchor = HudResponsiveLayout.PlacementAnchor(safe.width / scale, safe.height / scale, SidebarRightReserve);
                return safe.min + anchor * scale;
            };
        }

        private void LateUpdate()
        {
            // Nothing is presented after a failure, before startup completes, or when no confirm
            // bar exists.
            if (failed || !startupComplete || placementBar == null)
            {
                return;
            }

            PlacementMode p = CurrentPlacement;
            // The bar is live only in the touch layout with armed, anchored placement. It is still
            // presented when not live, so it is told to stay hidden.
            bool live = touchLayout && p != null && p.IsArmed && p.TouchAnchorMode;
            placementBar.Present(
                live,
                live && p.AnchorCanPlace,
                minimap != null ? minimap.ReservedWidth : 148f,
                SidebarRightReserve);
        }

        /// <summary>
        /// Requires uiRoot to exist. Passing false to SetParent keeps the new object's local
        /// transform instead of preserving its world position.
        /// </summary>
        private T Panel<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(uiRoot.transform, false);
            return go.AddComponent<T>();
        }
    }
}
