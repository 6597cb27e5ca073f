/*
 * Builds the playable scene when the component wakes. It checks the scene references, indexes
 * sprites by "kind:id" and restores the local store, yielding frames until the store leaves the
 * Restoring state. It then finds, reuses or adds the audio, camera-rig, environment,
 * render-quality and effects components and wires callbacks between them, before input, UI and the
 * controller are set up and the lobby is shown. Everything runs in one try block: any exception
 * marks the bootstrap failed, logs it and disables the component, so no later step runs.
 */
using System;
using System.Threading.Tasks;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Networking;
using QuariRen.Presentation;
using QuariRen.Platform;
using QuariRen.Input;
using QuariRen.UI;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.Bootstrap
{
    public sealed partial class PlayableSliceBootstrap : MonoBehaviour, IVolumeSink
    {
        /// <summary>
        /// An inspector-authored sprite; only entries with a sprite and a non-empty kind and id are
        /// indexed, under the key kind + ":" + id.
        /// </summary>
        [Serializable]
        public struct SpriteEntry
        {
            public string kind;
            public string id;
            public Sprite sprite;
        }

        /// <summary>
        /// Declared async void so it can wait across frames for store restoration; if
        /// startupDisposed turns true during that wait, it returns without finishing setup and
        /// without setting failed or startupComplete.
        /// </summary>
        private async void Awake()
        {
            try
            {
                // Fails before any component is created, so a half-wired scene ends in the catch
                // block instead of a null reference partway through setup.
                if (mapView == null || entityView == null || rtsCamera == null || desktop == null)
                    throw new InvalidOperationException("PlayableSliceBootstrap scene references are not wired; run QuariRen/Create Playable Slice Scene.");
                EnsureEventSystem();
                uiCapture = new EventSystemUiCapture();
                touchLayout = Application.isMobilePlatform;
                // A null sprites array counts as empty, and a later entry with the same kind and
                // id overwrites an earlier one.
                foreach (var entry in sprites ?? Array.Empty<SpriteEntry>())
                {
                    if (entry.sprite != null && !string.IsNullOrEmpty(entry.kind) && !string.IsNullOrEmpty(entry.id))
                        spriteIndex[entry.kind + ":" + entry.id] = entry.sprite;
                }
                // Icon-set entries are keyed "unit:" + Id and added after the inspector list, so
                // an icon replaces any inspector sprite with kind "unit" and the same id.
                var unitIconSet = UnitIconSet.Load();
                if (unitIconSet != null)
                {
                    foreach (var entry in unitIconSet.Entries)
                        if (entry.Sprite != null && !string.IsNullOrEmpty(entry.Id))
                            spriteIndex["unit:" + entry.Id] = entry.Sprite;
                }

                store = new LocalStore(new FileSystemLocalStorage(Application.persistentDataPath), browserPersistence);
                store.Load();
                // Polls once per frame: browserPersistence, when present, is ticked so restoration
                // can progress, and Task.Yield resumes on a later frame; the loop ends once the
                // state is anything other than Restoring.
                while (store.Status.State == Platform.LocalStoreState.Restoring)
                {
                    browserPersistence?.Tick();
                    await Task.Yield();
                    if (startupDisposed) return;
                }

                // Each component follows the same order: keep the serialized reference, else take
                // one already on this object, else add a new one.
                if (audioManager == null) audioManager = GetComponent<AudioManager>();
                if (audioManager == null) audioManager = gameObject.AddComponent<AudioManager>();
                audioManager.Initialize();
                if (fpsCameraRig == null) fpsCameraRig = GetComponent<FpsCameraRig>();
                if (fpsCameraRig == null) fpsCameraRig = gameObject.AddComponent<FpsCameraRig>();
                if (fpsTouchControls == null) fpsTouchControls = GetComponent<FpsTouchControls>();
                if (fpsTouchControls == null) fpsTouchControls = gameObject.AddComponent<FpsTouchControls>();
                fpsCameraRig.BindTouchControls(fpsTouchControls);
                // The HUD's exit request routes back to this class, and its touch mode follows the
                // mobile-platform check made earlier.
                if (fpsCameraRig.TryGetComponent<FpsHud>(out var fpsHud))
                {
                    fpsHud.OnExitRequested = RequestExitPossession;
                    fpsHud.TouchMode = touchLayout;
                }
                // The default resolver is set only when none is assigned, so an existing resolver
                // is kept.
                if (audioManager.Resolver == null)
                    audioManager.Resolver = new AudioClipResolver(OriginalAudioLibrary.Resolve);
                // The camera's listener is turned off and a separate listener is created under
                // this object and bound as the world listener, so the two listeners are not active
                // at once.
                var rtsAudioListener = rtsCamera.GetComponent<AudioListener>();
                if (rtsAudioListener != null) rtsAudioListener.enabled = false;
                var groundAudioListener = new GameObject("GroundAudioListener");
                groundAudioListener.transform.SetParent(transform, false);
                groundAudioListener.AddComponent<AudioListener>();
                audioManager.BindWorldListener(groundAudioListener.transform);
                audioFeedback = new GameplayAudioFeedback(audioManager);
                unitAudioLoops = new UnitAudioLoops(audioManager, transform);
                evaAnnouncer = new EvaAnnouncer(audioManager);
                environmentController = GetComponent<EnvironmentController>();
                if (environmentController == null)
                    environmentController = gameObject.AddComponent<EnvironmentController>();
                environmentController.BindAudio(audioManager);
                renderQuality = GetComponent<RenderQualityController>();
                if (renderQuality == null) renderQuality = gameObject.AddComponent<RenderQualityController>();
                renderQuality.Initialize(rtsCamera);
                if (GetComponent<PerfOverlay>() == null)
                    gameObject.AddComponent<PerfOverlay>();
                SetUpLobbyDiorama();
                // Stored settings are applied only after audio and render quality exist; this
                // object is passed in as the bridge's IVolumeSink.
                settings = new SettingsBridge(store, this);
                settings.ApplyStoredToRuntime();

                var effectRoot = new GameObject("[Effects]");
                effectRoot.transform.SetParent(transform, false);
                // A pool of 192 primitive effects lives under the [Effects] root, and the same
                // material becomes the template for the URP effects library.
                effectPool = new EffectPool(effectRoot.transform, 192, effectsMaterial);
                UrpFxMaterialLibrary.SetTemplate(effectsMaterial);

                // The prefab FX catalog is the primary effects path; the EffectPool is the fallback.
                var fxCatalog = EffectCatalog.Load();
                if (fxCatalog != null)
                {
                    prefabFx = new PrefabFxPool(effectRoot.transform, fxCatalog, 4, 96);
                    entityView.SetFxPool(prefabFx);
                }
                else Debug.LogWarning("[CC FX] Resources/CCEffectCatalog is missing; only primitive effects will play. Run QuariRen/FX/Rebuild Effect Catalog.");

                // Impacts look up entity anchors through the entity view and take the default air
                // cruise height as a float.
                impacts = new ImpactEffects(effectPool, entityView.TryGetAnchor, (float)GameDefinition.Default.AirCruiseHeight);
                if (prefabFx != null) impacts.BindFx(prefabFx);
                // CrashFx is assigned even when no prefab pool was created, in which case it is
                // null.
                entityView.CrashFx = prefabFx;
                impacts.ShotObserver = key => entityView.NotifyShot(key);
                var projectileVisualCatalog = UnitFxCatalog.Shared;
                if (projectileVisualCatalog != null)
                    impacts.BindProjectiles(new CombatProjectileVisuals(effectRoot.transform, projectileVisualCatalog));

                cameraShake = rtsCamera.GetComponent<CameraShake>();
                if (cameraShake == null) cameraShake = rtsCamera.gameObject.AddComponent<CameraShake>();
                cameraShake.Bind(rtsCamera);
                // The callback checks cameraShake again at call time, because it runs later and
                // the component may have been destroyed by then.
                impacts.ShakeObserver = (worldPosition, amount) =>
                {
                    if (cameraShake != null) cameraShake.AddTrauma(amount, worldPosition);
                };

                // Input and UI are set up before the controller block, which reads uiRoot right
                // after.
                ConfigureInput();
                CreateUi();

                controllerFocus = uiRoot.AddComponent<ControllerFocus>();
                controller = gameObject.AddComponent<ControllerActions>();
                controller.Configure(desktop, rtsCamera, uiCapture, controllerFocus);
                controller.ConfirmWorld = HandleControllerConfirm;
                controller.PreviewWorld = PreviewPlacementAt;

                SetHudVisible();
                lobby.ShowLobby();
                audioManager.PlayMusic("PeaceTime");
                // Set only after the lobby is shown and the music has started; telemetry starts
                // after that.
                startupComplete = true;
                StartTelemetry();
                Debug.Log("[CC M3] Boot: store=" + store.Status.State
                          + " prefabs=" + entityView.RegisteredPrefabCount
                          + " sprites=" + spriteIndex.Count
                          + " fonts=" + (labelFont != null) + "/"
                          + (bodyFont != null) + "/" + (titleFont != null)
                          + " fogMat=" + (fogMaterialTemplate != null)
                          + " fxMat=" + (effectsMaterial != null ? effectsMaterial.shader.name : "none")
                          + " fx=" + effectPool.MaterialSource
                          + " fxCatalog=" + (fxCatalog != null ? fxCatalog.Count : 0));
            }
            catch (Exception exception)
            {
                // Marks the bootstrap failed and disables this component, so it stops receiving
                // Update calls after a startup error.
                failed = true;
                Debug.LogException(exception);
                enabled = false;
            }
        }
    }
}
