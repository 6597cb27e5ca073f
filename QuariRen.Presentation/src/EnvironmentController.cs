/*
 * Drives the scene's time of day, weather, fog, ambient light, lightning flashes and weather audio
 * from one MonoBehaviour, and publishes its clock and weather through static properties that other
 * code can read. Awake finds or creates a directional light, builds the precipitation and
 * ground-mist particle systems, applies the default biome and rolls the first weather. After that,
 * Update re-rolls the weather when it expires, refreshes the lighting about ten times a second and
 * steps any active lightning flash. SetBiome, SetLobbyHold, SetIonStorm (only when its flag
 * changes) and ResetMatchLifecycle each end with a forced lighting pass, while SetMatchClock only
 * records a server time for the next pass to use. FollowCamera moves the particle emitters over
 * the camera's ground focus point and recomputes the fog distances from how far away that point
 * is.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using QuariRen.Core;

namespace QuariRen.Presentation
{

/// <summary>
/// Several controllers can exist at once, but the static properties below are written by whichever
/// one runs last, while Instance keeps only the first one to wake.
/// </summary>
public sealed class EnvironmentController : MonoBehaviour
{
    /// <summary>
    /// Length in seconds of a full 24-hour cycle when no server clock is set: each second advances
    /// the clock by 24/480 = 0.05 hours.
    /// </summary>
    public const float CycleDuration = 480f;
    /// <summary>
    /// Hour the local clock shows at match start and after ResetMatchLifecycle.
    /// </summary>
    public const float StartHour = 14f;

    private Light directionalLight;
    private float matchStartTime;
    private bool lobbyHold;
    /// <summary>
    /// Hour pinned while lobbyHold is set; SetLobbyHold wraps it into [0, 24).
    /// </summary>
    private float lobbyHour = 16f;
    /// <summary>
    /// Time.time at which Update rolls new weather; RollNextWeather sets it 120 to 210 s ahead.
    /// </summary>
    private float weatherExpiresAt;
    /// <summary>
    /// Starts at zero, so the first lighting pass that allows lightning strikes at once; later
    /// strikes come 45 to 75 s apart.
    /// </summary>
    private float nextLightningTime;
    private float lastLightingUpdate;

    /// <summary>
    /// While true, UpdateLighting leaves the sun alone and UpdateLightning drives its intensity;
    /// TriggerLightning sets the flag and UpdateLightning clears it.
    /// </summary>
    private bool isLightningActive;
    private float lightningDuration;
    private float lightningTimer;
    private int lightningFlashes;

    /// <summary>
    /// Day tint from ConfigureBiomeLightingDefaults that UpdateLighting blends toward night values;
    /// baseDayFog also colours the ground mist outside sandstorms.
    /// </summary>
    private Color baseDayAmbient;
    private float baseDayFogEnd = 1200f;
    private Color baseDayFog;
    /// <summary>
    /// Always lower case, because SetBiome lowercases its input; the exact string comparisons below
    /// depend on that.
    /// </summary>
    private string activeBiome = "temperate";

    // Global volume carrying the active biome's profile.
    private Volume globalVolume;

    /// <summary>
    /// UpdateLighting writes it from DayNightCycle.DarknessAtHour of the current clock hour.
    /// </summary>
    public static float CurrentNightAlpha { get; private set; }
    public static float CurrentClockTime { get; private set; }
    /// <summary>
    /// Written only by RollNextWeather, SetLobbyHold, SetIonStorm and ResetMatchLifecycle.
    /// </summary>
    public static WeatherState CurrentWeather { get; private set; }

    // Ground fog rolls independently of precipitation, but never alongside
    // a storm; lobby hold and the Ion Storm clear it.
    public static bool CurrentGroundFog { get; private set; }

    /// <summary>
    /// False when no Instance exists; otherwise it needs both Storm weather and the desert biome,
    /// the same test UpdateMistState makes against its own fields.
    /// </summary>
    public static bool IsSandstorm { get { return CurrentWeather == WeatherState.Storm && Instance != null && Instance.activeBiome == "desert"; } }

    // Semantic read of CurrentNightAlpha: true once past dusk and until first
    // dawn light; derived from the same clock as the lighting.
    public static bool IsNight { get { return CurrentNightAlpha > 0.05f; } }

    /// <summary>
    /// Filled by BindAudio, or cached by the lazy FindAnyObjectByType lookups in TriggerLightning
    /// and UpdateAmbienceAudio.
    /// </summary>
    private AudioManager audioManager;

    public void BindAudio(AudioManager audio) { audioManager = audio; }

    // Distance from the camera to its ground focus point, updated by
    // FollowCamera; the fog distances derive from it.
    private float cameraFocusDistance = 120f;

    // Pure fog math: the start scales with the focus distance (at least
    // FogMinStart, at most 640m), and the span shrinks as night, weather,
    // ground fog or a sandstorm add density, capped at 0.55.
    public const float FogStartFactor = 1.25f;
    /// <summary>
    /// Worked through ComputeFog: a 120 m focus with no night or weather gives start 150, span 300
    /// and end 450; a 40 m focus lifts the start to this 110 floor and ends at 210.
    /// </summary>
    public const float FogMinStart = 110f;
    public const float FogSpanFactor = 2.5f;
    /// <summary>
    /// Hard cap on the fog end: a 600 m focus gives start 640 and a span of 1500, but the end stops
    /// at 700.
    /// </summary>
    public const float FogMaxEnd = 700f;
    /// <summary>
    /// Fixed sun angles: UpdateLighting never moves the sun, it only recolours and dims it.
    /// </summary>
    public const float SunElevation = 45f;
    public const float SunAzimuth = -35f;
    /// <summary>
    /// Overload for callers with no ground fog or sandstorm.
    /// </summary>
    public static void ComputeFog(float focusDistance, float nightAlpha, WeatherState weather, out float start, out float end)
    { ComputeFog(focusDistance, nightAlpha, weather, false, false, out start, out end); }
    public static void ComputeFog(float focusDistance, float nightAlpha, WeatherState weather, bool groundFog, bool sandstorm, out float start, out float end)
    {
        // Zero, negative, NaN or infinite distances fall back to 120 m, the same default that
        // cameraFocusDistance starts with.
        if (float.IsNaN(focusDistance) || float.IsInfinity(focusDistance) || focusDistance <= 0f) focusDistance = 120f;
        start = Mathf.Min(Mathf.Max(focusDistance * FogStartFactor, FogMinStart), 640f);
        // Night adds up to 0.15, and weather adds 0.22 for Storm or 0.10 for Light; a storm at
        // full night gives 0.37, which shrinks a 120 m focus's span to 189 and ends the fog at
        // 339.
        float density = 0.15f * Mathf.Clamp01(nightAlpha)
            + (weather == WeatherState.Storm ? 0.22f : weather == WeatherState.Light ? 0.10f : 0f);
        // Ground fog and sandstorms layer density without tone-shifting Storm.
        if (sandstorm) density = Mathf.Max(density, 0.45f);
        else if (groundFog) density += 0.30f;
        // Night, Light weather and ground fog together reach exactly 0.55, leaving 45% of the
        // clear span, which is 135 m at a 120 m focus.
        density = Mathf.Min(density, 0.55f);
        // The 60 m floor keeps a visible fade even when the focus distance is short.
        float span = Mathf.Max(focusDistance * FogSpanFactor * (1f - density), 60f);
        end = Mathf.Min(start + span, FogMaxEnd);
        if (end <= start + 1f) end = start + 1f;
    }

    /// <summary>
    /// Linear from 1.15 at full day to 0.32 at full night, so a night alpha of 0.5 gives 0.735;
    /// both UpdateLighting and the end of a lightning flash use it.
    /// </summary>
    public static float ComputeSunIntensity(float nightAlpha)
    { return Mathf.Lerp(1.15f, 0.32f, Mathf.Clamp01(nightAlpha)); }
    /// <summary>
    /// Key last sent to the AudioManager; UpdateAmbienceAudio compares against it so the manager is
    /// called only when the key changes.
    /// </summary>
    private string currentAmbienceKey = "";

    /// <summary>
    /// Holding clears the weather and ground fog without touching weatherExpiresAt, so after
    /// release Update keeps the cleared weather until that time passes. Hours wrap into [0, 24), so
    /// 26 becomes 2 and -1 becomes 23, and a NaN or infinite hour becomes 16.
    /// </summary>
    public void SetLobbyHold(bool hold, float hour = 16) { lobbyHold = hold; if (hold) { lobbyHour = Mathf.Repeat(float.IsNaN(hour) || float.IsInfinity(hour) ? 16f : hour, 24f); CurrentWeather = WeatherState.Clear; CurrentGroundFog = false; UpdateWeatherParticleRate(); } UpdateLighting(Time.time, true); }
    public bool LobbyHold { get { return lobbyHold; } }

    // Ion Storm: a blue ambient tint over the normal day/night and weather
    // lighting. While active the weather is forced to Storm and does not
    // expire; when it clears, a new weather state is rolled.
    private bool ionStorm;
    public bool IonStormActive { get { return ionStorm; } }
    public void SetIonStorm(bool active)
    {
        // Repeat calls with the same state are ignored, so clearing an inactive storm does not
        // re-roll the weather.
        if (active == ionStorm) return;
        ionStorm = active;
        float now = Time.time;
        // Update skips weather expiry while ionStorm is set, so Storm lasts until
        // SetIonStorm(false).
        if (active) { CurrentWeather = WeatherState.Storm; CurrentGroundFog = false; UpdateWeatherParticleRate(); }
        else RollNextWeather(now);
        UpdateLighting(now, true);
    }

    /// <summary>Fresh match lifecycle reset: clear the Ion Storm tint, restart
    /// the match clock at StartHour, re-roll the weather and ground fog, and
    /// re-apply the lighting.</summary>
    public void ResetMatchLifecycle()
    {
        ionStorm = false;
        // Drops any earlier server clock, so the local clock from StartHour drives the cycle until
        // SetMatchClock is called again.
        hasMatchClock = false;
        matchStartTime = Time.time;
        CurrentClockTime = StartHour;
        CurrentNightAlpha = 0f;
        CurrentWeather = WeatherState.Clear;
        RollNextWeather(matchStartTime);
        // The lobby hold is left untouched, so a held hour still overrides the restarted clock.
        UpdateLighting(matchStartTime, true);
    }

    public static EnvironmentController Instance => instance;
    /// <summary>
    /// Holds the first controller to wake; later ones leave it alone, and only the controller it
    /// points at clears it in OnDestroy.
    /// </summary>
    private static EnvironmentController instance;

    private void Awake()
    {
        if (instance == null) instance = this;

        matchStartTime = Time.time;
        CurrentClockTime = StartHour;
        CurrentNightAlpha = 0f;

        // Order matters: the light and particle systems must exist before SetBiome configures and
        // colours them, and the biome must be set before RollNextWeather reads its odds.
        FindDirectionalLight();
        InitializeCanopy();

        SetBiome("temperate");
        RollNextWeather(matchStartTime);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (canopyRoot != null) Destroy(canopyRoot);
        if (mistRoot != null) Destroy(mistRoot);
    }

    public string ActiveBiome => activeBiome;

    public void SetBiome(string biome)
    {
        // Null or empty input falls back to temperate. Any other unknown name takes the default
        // branches, which match temperate except that lightning only strikes in the biomes it
        // names.
        if (string.IsNullOrEmpty(biome)) biome = "temperate";
        activeBiome = biome.ToLowerInvariant();
        BiomeVehiclePalette.Instance?.SetBiome(activeBiome);

        // Set biome-specific defaults for lighting/weather
        ConfigureBiomeLightingDefaults(activeBiome);
        // Changes the particle look only; emission rates come from UpdateWeatherParticleRate,
        // which this method does not call.
        ConfigureWeatherParticleForBiome(activeBiome);
        ApplyBiomeVolume(activeBiome);
        // Re-evaluated because the mist colour and the sandstorm test depend on the biome.
        UpdateMistState();

        // Force instant update
        UpdateLighting(Time.time, true);
    }

    private void ApplyBiomeVolume(string biome)
    {
        // With no palette or no profile for this biome, an existing volume is disabled rather than
        // destroyed, so a later biome can reuse it.
        var profile = BiomeEnvironmentPalette.Instance != null ? BiomeEnvironmentPalette.Instance.GetVolumeProfile(biome) : null;
        if (profile == null) { if (globalVolume != null) globalVolume.enabled = false; return; }
        // Created lazily, as a child of this object, the first time a biome has a profile.
        if (globalVolume == null)
        {
            var go = new GameObject("[BiomeVolume]");
            go.transform.SetParent(transform, false);
            globalVolume = go.AddComponent<Volume>();
            globalVolume.isGlobal = true;
            // A priority above the default of 0 lets its overrides take precedence over
            // lower-priority global volumes.
            globalVolume.priority = 10f;
        }
        // sharedProfile uses the palette's asset directly, with no per-volume copy.
        globalVolume.sharedProfile = profile;
        globalVolume.enabled = true;
    }

    private void FindDirectionalLight()
    {
        // SortMode.None means that when a scene has several directional lights, which one is found
        // first is arbitrary.
        var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
        foreach (var light in lights)
        {
            if (light.type == LightType.Directional)
            {
                directionalLight = light;
                break;
            }
        }

        // A scene without a directional light gets a new SunLight object, so the lighting code has
        // a sun to drive.
        if (directionalLight == null)
        {
            var sunGo = new GameObject("SunLight");
            directionalLight = sunGo.AddComponent<Light>();
            directionalLight.type = LightType.Directional;
            directionalLight.intensity = 1.2f;
            directionalLight.color = new Color(1f, 0.96f, 0.9f);
        }
        if (directionalLight != null)
        {
            directionalLight.shadows = LightShadows.Soft;
            directionalLight.shadowStrength = 0.82f;
        }
    }

    private GameObject canopyRoot;
    private ParticleSystem weatherParticles;
    private GameObject mistRoot;
    private ParticleSystem mistParticles;

    private void InitializeCanopy()
    {
        canopyRoot = new GameObject("[WeatherCanopy]");
        canopyRoot.transform.SetParent(transform, false);

        // Precipitation emitter: its emission stays at 0 until UpdateWeatherParticleRate sets a
        // rate, and ConfigureWeatherParticleForBiome sets its look.
        weatherParticles = canopyRoot.AddComponent<ParticleSystem>();
        var main = weatherParticles.main;
        main.playOnAwake = false;
        main.loop = true;
        // World space leaves particles already in flight where they are when FollowCamera moves
        // the emitter.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 800;

        var emission = weatherParticles.emission;
        emission.rateOverTime = 0f;

        var shape = weatherParticles.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // An 85 by 85 m box that FollowCamera keeps 26 m above the focus point.
        shape.scale = new Vector3(85f, 1f, 85f);

        var renderer = canopyRoot.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        // Can be null when GetWeatherMaterial finds none of its shaders.
        renderer.material = GetWeatherMaterial();

        // Ground mist layer: broad, slow, ground-hugging billboards under the
        // canopy (created once, emitting only when conditions call for it),
        // sharing the weather material.
        mistRoot = new GameObject("[GroundMist]");
        mistRoot.transform.SetParent(transform, false);
        mistParticles = mistRoot.AddComponent<ParticleSystem>();
        var mMain = mistParticles.main;
        mMain.playOnAwake = false;
        mMain.loop = true;
        mMain.simulationSpace = ParticleSystemSimulationSpace.World;
        // Few, long-lived, large particles: each lives 6 to 9 s and is 18 to 30 m wide.
        mMain.maxParticles = 90;
        mMain.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
        mMain.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
        mMain.startSize = new ParticleSystem.MinMaxCurve(18f, 30f);
        mMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var mEmission = mistParticles.emission;
        mEmission.rateOverTime = 0f;
        var mShape = mistParticles.shape;
        mShape.shapeType = ParticleSystemShapeType.Box;
        // Wider than the canopy's 85 m box, and kept 2 m above the focus point.
        mShape.scale = new Vector3(150f, 1f, 150f);
        // Alpha ramps up from 0 over the first 30% of a particle's life and back down over the
        // last 30%, so puffs fade instead of popping; the startColor alpha set in UpdateMistState
        // scales it.
        var alphaBase = new Gradient();
        alphaBase.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        var mColor = mistParticles.colorOverLifetime;
        mColor.enabled = true;
        mColor.color = new ParticleSystem.MinMaxGradient(alphaBase);
        var mRenderer = mistRoot.GetComponent<ParticleSystemRenderer>();
        mRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        mRenderer.material = GetWeatherMaterial();
        mRenderer.sortingFudge = 10f; // below the canopy so rain draws in front
    }

    private void UpdateMistState()
    {
        if (mistParticles == null) return;
        bool sandstorm = CurrentWeather == WeatherState.Storm && activeBiome == "desert";
        // Mist runs for ground fog or a desert storm, but never during lobby hold or at the Low
        // graphics tier; the tier is read only when this method runs.
        bool mistOn = (CurrentGroundFog || sandstorm) && !lobbyHold && RenderQualityController.CurrentTier != GraphicsQuality.Low;
        var emission = mistParticles.emission;
        if (!mistOn)
        {
            emission.rateOverTime = 0f;
            // StopEmitting lets live puffs finish their fade-out instead of vanishing.
            if (mistParticles.isPlaying) mistParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            return;
        }
        var main = mistParticles.main;
        var color = sandstorm
            ? new Color(0.84f, 0.68f, 0.48f, 0.30f)
            : new Color(baseDayFog.r, baseDayFog.g, baseDayFog.b, 0.20f);
        main.startColor = color;
        var vel = mistParticles.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        // In a sandstorm the mist is driven sideways at 8 to 12 m/s, against 0.6 to 1.4 m/s for
        // ground fog.
        vel.x = sandstorm ? new ParticleSystem.MinMaxCurve(8f, 12f) : new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        // rising drift
        vel.y = new ParticleSystem.MinMaxCurve(0.0f, 0.2f);
        vel.z = sandstorm ? new ParticleSystem.MinMaxCurve(2f, 4f) : new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
        emission.rateOverTime = sandstorm ? 12f : 8f;
        if (!mistParticles.isPlaying) mistParticles.Play();
    }

    // Shared, soft radial-alpha particle texture (white RGB, smooth-falloff
    // alpha) for weather, dust, snow, and mist billboards. Generated once in
    // code — no external asset, cached.
    private static Texture2D circleParticleTex;
    private static Material weatherMat;

    private static Texture2D GetCircleParticleTexture()
    {
        // Built once and shared by every controller through this static field and the shared
        // material.
        if (circleParticleTex != null) return circleParticleTex;
        int res = 64;
        circleParticleTex = new Texture2D(res, res, TextureFormat.RGBA32, false);
        circleParticleTex.name = "SoftParticleCircle";
        circleParticleTex.wrapMode = TextureWrapMode.Clamp;
        circleParticleTex.filterMode = FilterMode.Bilinear;
        circleParticleTex.hideFlags = HideFlags.DontSave;
        var pixels = new Color32[res * res];
        // The centre is 31.5 for 64 pixels. Distance is divided by it, so alpha reaches 0 at the
        // inscribed circle and the corners stay transparent.
        float center = (res - 1) * 0.5f;
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center)) / center;
                float a = Mathf.Clamp01(1f - dist);
                // Example: a pixel halfway to the edge has a = 0.5, which smoothstep keeps at 0.5
                // (alpha 127); a = 0.25 becomes 0.156 (alpha 39).
                a = a * a * (3f - 2f * a); // smoothstep falloff
                byte alpha = (byte)(a * 255f);
                pixels[y * res + x] = new Color32(255, 255, 255, alpha);
            }
        }
        circleParticleTex.SetPixels32(pixels);
        // Uploads without mipmaps and frees the CPU copy, so the texture is no longer readable
        // afterwards.
        circleParticleTex.Apply(false, true);
        return circleParticleTex;
    }

    public static Material GetWeatherMaterial()
    {
        // Transparent weather billboards use URP Particles/Unlit with alpha
        // blending, falling back to the built-in particle or sprite shaders.
        if (weatherMat == null)
        {
            // Shaders are tried in order. If all three are missing, weatherMat stays null, this
            // returns null, and the next call searches again.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                          ?? Shader.Find("Particles/Standard Unlit")
                          ?? Shader.Find("Sprites/Default");
            if (shader != null)
            {
                weatherMat = new Material(shader);
                weatherMat.name = "WeatherParticlesShared";
                weatherMat.mainTexture = GetCircleParticleTexture();
                if (weatherMat.HasProperty("_BaseMap")) weatherMat.SetTexture("_BaseMap", circleParticleTex);
                // Each property is set only where the chosen shader has it, so the same code
                // serves all three fallbacks.
                if (weatherMat.HasProperty("_Surface")) weatherMat.SetFloat("_Surface", 1f); // Transparent
                if (weatherMat.HasProperty("_Blend")) weatherMat.SetFloat("_Blend", 0f); // Alpha
                if (weatherMat.HasProperty("_SrcBlend")) weatherMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (weatherMat.HasProperty("_DstBlend")) weatherMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Without depth writes, overlapping transparent billboards do not hide one
                // another.
                if (weatherMat.HasProperty("_ZWrite")) weatherMat.SetFloat("_ZWrite", 0f);
                weatherMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                weatherMat.SetOverrideTag("RenderType", "Transparent");
                weatherMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                weatherMat.hideFlags = HideFlags.DontSave;
            }
        }
        return weatherMat;
    }

    /// <summary>
    /// Day ambient and fog tint per biome, which UpdateLighting blends toward night values by
    /// CurrentNightAlpha; temperate and unlisted names use the default.
    /// </summary>
    private void ConfigureBiomeLightingDefaults(string biome)
    {
        switch (biome)
        {
            case "desert":
                baseDayAmbient = new Color(85f / 255f, 75f / 255f, 65f / 255f);
                baseDayFog = new Color(225f / 255f, 205f / 255f, 175f / 255f);
                baseDayFogEnd = 380f;
                return;
            case "arctic":
                baseDayAmbient = new Color(75f / 255f, 80f / 255f, 95f / 255f);
                baseDayFog = new Color(215f / 255f, 225f / 255f, 240f / 255f);
                baseDayFogEnd = 320f;
                return;
            case "river":
                baseDayAmbient = new Color(68f / 255f, 74f / 255f, 70f / 255f);
                baseDayFog = new Color(185f / 255f, 205f / 255f, 215f / 255f);
                baseDayFogEnd = 350f;
                return;
            case "wasteland":
                baseDayAmbient = new Color(45f / 255f, 60f / 255f, 48f / 255f);
                baseDayFog = new Color(105f / 255f, 115f / 255f, 100f / 255f);
                baseDayFogEnd = 310f;
                return;
            default:
                baseDayAmbient = new Color(70f / 255f, 75f / 255f, 70f / 255f);
                baseDayFog = new Color(175f / 255f, 195f / 255f, 190f / 255f);
                baseDayFogEnd = 380f;
                return;
        }
    }

    /// <summary>
    /// Temperate, river and any other biome fall through to rain at the end.
    /// </summary>
    private void ConfigureWeatherParticleForBiome(string biome)
    {
        if (weatherParticles == null) return;

        var main = weatherParticles.main;
        var velocity = weatherParticles.velocityOverLifetime;
        // Enabled for every biome; each branch below replaces all three axes.
        velocity.enabled = true;

        if (biome == "arctic")
        {
            // Snow
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 8f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 3.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
            main.startColor = new Color(0.95f, 0.98f, 1f, 0.85f);
            velocity.x = new ParticleSystem.MinMaxCurve(2f, 5f);
            velocity.y = new ParticleSystem.MinMaxCurve(-6f, -10f);
            velocity.z = new ParticleSystem.MinMaxCurve(1f, 3f);
            return;
        }
        if (biome == "desert")
        {
            // Blowing dust
            main.startSpeed = new ParticleSystem.MinMaxCurve(12f, 20f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3.2f);
            main.startColor = new Color(0.84f, 0.68f, 0.47f, 0.28f);
            velocity.x = new ParticleSystem.MinMaxCurve(14f, 22f);
            velocity.y = new ParticleSystem.MinMaxCurve(-2f, -5f);
            velocity.z = new ParticleSystem.MinMaxCurve(4f, 8f);
            return;
        }
        if (biome == "wasteland")
        {
            // Drifting ash
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 1.2f);
            main.startColor = new Color(0.45f, 0.58f, 0.42f, 0.55f);
            velocity.x = new ParticleSystem.MinMaxCurve(-2f, 2f);
            velocity.y = new ParticleSystem.MinMaxCurve(-4f, -7f);
            velocity.z = new ParticleSystem.MinMaxCurve(-1f, 2f);
            return;
        }

        // Rain
        main.startSpeed = new ParticleSystem.MinMaxCurve(25f, 35f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.22f);
        main.startColor = new Color(0.72f, 0.82f, 0.92f, 0.65f);
        velocity.x = new ParticleSystem.MinMaxCurve(3f, 6f);
        velocity.y = new ParticleSystem.MinMaxCurve(-35f, -45f);
        velocity.z = new ParticleSystem.MinMaxCurve(2f, 4f);
    }

    private void RollNextWeather(float now)
    {
        weatherExpiresAt = now + UnityEngine.Random.Range(120f, 210f);
        // Example: a roll of 0.87 is Storm in temperate (at or above 0.86) but Light in desert
        // (below 0.90).
        float roll = UnityEngine.Random.value;

        // Per-biome weather odds: clear / light / storm.
        if (activeBiome == "desert")
            CurrentWeather = roll < 0.70f ? WeatherState.Clear : roll < 0.90f ? WeatherState.Light : WeatherState.Storm;
        else if (activeBiome == "arctic")
            CurrentWeather = roll < 0.60f ? WeatherState.Clear : roll < 0.88f ? WeatherState.Light : WeatherState.Storm;
        else if (activeBiome == "wasteland")
            CurrentWeather = roll < 0.65f ? WeatherState.Clear : roll < 0.90f ? WeatherState.Light : WeatherState.Storm;
        else
            CurrentWeather = roll < 0.58f ? WeatherState.Clear : roll < 0.86f ? WeatherState.Light : WeatherState.Storm;

        // Ground fog is rolled independently of precipitation, never in a storm.
        CurrentGroundFog = CurrentWeather != WeatherState.Storm &&
            UnityEngine.Random.value < GroundFogChance(activeBiome);
        // Applies the new state to the precipitation and, through UpdateWeatherParticleRate, to
        // the mist.
        UpdateWeatherParticleRate();
    }

    /// <summary>
    /// Desert returns 0, so RollNextWeather never gives it ground fog.
    /// </summary>
    public static float GroundFogChance(string biome)
    {
        switch (biome)
        {
            case "river": return 0.30f;
            case "wasteland": return 0.25f;
            case "arctic": return 0.15f;
            case "desert": return 0f;
            default: return 0.18f;
        }
    }

    /// <summary>
    /// Maps CurrentWeather to an emission rate and a play state, then re-evaluates the mist, so
    /// callers must change the weather before calling it.
    /// </summary>
    private void UpdateWeatherParticleRate()
    {
        if (weatherParticles == null) return;

        var emission = weatherParticles.emission;
        if (CurrentWeather == WeatherState.Clear)
        {
            emission.rateOverTime = 0f;
            // Stop with its defaults only stops emitting, so drops already in flight finish
            // falling.
            if (weatherParticles.isPlaying) weatherParticles.Stop();
        }
        else if (CurrentWeather == WeatherState.Light)
        {
            // Light rates are 14 for desert, 22 for arctic and 30 for the rest; Storm below uses
            // 55, 45 and 65.
            float rate = activeBiome == "desert" ? 14f
                       : activeBiome == "arctic" ? 22f : 30f;
            emission.rateOverTime = rate;
            if (!weatherParticles.isPlaying) weatherParticles.Play();
        }
        else
        {
            // Storm
            float rate = activeBiome == "desert" ? 55f
                       : activeBiome == "arctic" ? 45f : 65f;
            emission.rateOverTime = rate;
            if (!weatherParticles.isPlaying) weatherParticles.Play();
        }

        // Storm overrides desert particle size to give sandstorm appearance.
        if (activeBiome == "desert")
        {
            // Desert is the only biome whose size and colour change with the weather; the
            // non-storm values repeat those from ConfigureWeatherParticleForBiome, so leaving a
            // storm restores them.
            var main = weatherParticles.main;
            bool storm = CurrentWeather == WeatherState.Storm;
            main.startSize = storm ? new ParticleSystem.MinMaxCurve(2.5f, 5f) : new ParticleSystem.MinMaxCurve(1.5f, 3.2f);
            main.startColor = new Color(0.84f, 0.68f, 0.47f, storm ? 0.36f : 0.28f);
        }

        UpdateMistState();
    }

    /// <summary>
    /// The lighting uses the result as a night weight; Mathf.Lerp and Color.Lerp clamp it to 0..1
    /// wherever it is blended.
    /// </summary>
    public static float ComputeNightAlpha(float clockTime)
    {
        return (float)DayNightCycle.DarknessAtHour(clockTime);
    }

    public void SetMatchClock(double serverSeconds)
    {
        // Rejects NaN, infinite and negative times, keeping any earlier server clock in place.
        if (double.IsNaN(serverSeconds) || double.IsInfinity(serverSeconds) || serverSeconds < 0) return;
        // Stores the sample with the local time it arrived, so UpdateLighting can extrapolate from
        // it.
        hasMatchClock = true; matchClockSeconds = serverSeconds; matchClockReceivedAt = Time.time;
    }

    /// <summary>
    /// Night ambient per biome; river has no case and shares the default with temperate.
    /// </summary>
    private Color GetNightAmbient(string biome)
    {
        switch (biome)
        {
            case "desert": return new Color(52f / 255f, 50f / 255f, 70f / 255f);
            case "arctic": return new Color(55f / 255f, 64f / 255f, 82f / 255f);
            case "wasteland": return new Color(42f / 255f, 54f / 255f, 54f / 255f);
            default: return new Color(45f / 255f, 55f / 255f, 80f / 255f);
        }
    }

    private bool hasMatchClock; private double matchClockSeconds; private float matchClockReceivedAt;

    private void Update()
    {
        float now = Time.time;

        // Weather expiry
        if (!lobbyHold && !ionStorm && now >= weatherExpiresAt)
        {
            // Expiry waits during lobby hold and the Ion Storm, so both keep their forced weather.
            RollNextWeather(now);
        }

        // Update lighting at ~10 Hz
        if (now - lastLightingUpdate >= 0.1f)
        {
            // At most ten passes a second; the forced passes from the setters bypass this
            // throttle.
            lastLightingUpdate = now;
            UpdateLighting(now, false);
        }

        // Runs every frame, apart from the throttle, so the short flash stages track frame time.
        UpdateLightning(now);
    }

    /// <summary>
    /// The ray length is height divided by the downward slope, floored at 0.2 so a level or upward
    /// view stays finite. With a unit forward, a camera 60 m up looking down at -0.5 focuses 120 m
    /// away at y = 0, while a level view gives 300 m and a focus point still at camera height.
    /// </summary>
    public void FollowCamera(Vector3 cameraPosition, Vector3 cameraForward)
    {
        // Find where the camera ray intersects the ground (y = 0)
        float dist = Mathf.Abs(cameraPosition.y / Mathf.Max(0.2f, -cameraForward.y));
        Vector3 focusPoint = cameraPosition + cameraForward * dist;

        if (canopyRoot != null)
        {
            canopyRoot.transform.position = new Vector3(
                focusPoint.x,
                focusPoint.y + 26f,
                focusPoint.z);
        }
        if (mistRoot != null)
        {
            mistRoot.transform.position = new Vector3(
                focusPoint.x,
                focusPoint.y + 2f,
                focusPoint.z);
        }

        // Dynamic fog distance
        cameraFocusDistance = Vector3.Distance(cameraPosition, focusPoint);
        // The fog distances follow the camera on every call, not only on the 10 Hz lighting pass.
        ApplyFogDistances();
    }

    private void ApplyFogDistances()
    {
        // Uses the static night and weather values, which are as fresh as the last lighting pass.
        ComputeFog(cameraFocusDistance, CurrentNightAlpha, CurrentWeather, CurrentGroundFog, IsSandstorm,
            out float start, out float end);
        RenderSettings.fogStartDistance = start;
        RenderSettings.fogEndDistance = end;
    }

    private void UpdateLighting(float now, bool force)
    {
        float matchElapsed = now - matchStartTime;

        // Lobby hold pins the hour; otherwise a supplied server clock is the
        // authority, with local time filling up to 2s between updates, and
        // without one the local match time drives the cycle.
        if (lobbyHold)
        {
            CurrentClockTime = lobbyHour;
        }
        else if (hasMatchClock)
        {
            // Extrapolation is clamped to 2 s, so if server samples stop arriving, the clock
            // freezes 2 s past the last one.
            CurrentClockTime = (float)DayNightCycle.ClockHour(
                matchClockSeconds + Mathf.Clamp(now - matchClockReceivedAt, 0f, 2f));
        }
        else
        {
            // Example: 120 s after the start gives 14 + 120/480 × 24 = 20:00, and at 480 s the
            // clock wraps back to 14:00.
            CurrentClockTime = (StartHour + (matchElapsed / CycleDuration) * 24f) % 24f;
        }
        // Computed even during a flash, so the static clock and night values stay current.
        CurrentNightAlpha = ComputeNightAlpha(CurrentClockTime);

        // While a lightning flash owns the sun, leave the lighting alone; the
        // flash restores it when it completes.
        if (isLightningActive) return;

        // Apply directional light
        if (directionalLight != null)
        {
            directionalLight.transform.rotation = Quaternion.Euler(SunElevation, SunAzimuth, 0f);
            bool arctic = string.Equals(activeBiome, "arctic", StringComparison.OrdinalIgnoreCase);
            Color dayColor = arctic ? new Color(0.98f, 0.99f, 1f) : new Color(1f, 0.96f, 0.9f);
            Color duskColor = arctic ? new Color(0.88f, 0.88f, 0.96f) : new Color(0.96f, 0.75f, 0.55f);
            Color nightColor = arctic ? new Color(0.58f, 0.65f, 0.74f) : new Color(0.35f, 0.45f, 0.65f);
            Color sunColor;
            // Below 0.2 the sun keeps its day colour, and from 0.8 it takes the night colour; in
            // between it blends from day toward the midpoint of dusk and night, so 0.5 is halfway
            // along that blend.
            if (CurrentNightAlpha < 0.2f)
                sunColor = dayColor;
            else if (CurrentNightAlpha < 0.8f)
                sunColor = Color.Lerp(dayColor, Color.Lerp(duskColor, nightColor, 0.5f), (CurrentNightAlpha - 0.2f) / 0.6f);
            else
                sunColor = nightColor;
            directionalLight.color = sunColor;
            directionalLight.intensity = ComputeSunIntensity(CurrentNightAlpha);
        }

        // Compute biome ambient
        Color nightAmbient = GetNightAmbient(activeBiome);
        // The equator band and the flat ambientLight use this blend, and the ground band is 55% of
        // it.
        Color finalAmbient = Color.Lerp(baseDayAmbient, nightAmbient, CurrentNightAlpha);

        // Fog color lerp
        Color fogTarget = Color.Lerp(baseDayAmbient, baseDayFog, 0.45f);
        Color nightFogTarget = new Color(0.2f, 0.24f, 0.34f);
        // Set ambient gradient
        RenderSettings.ambientMode = AmbientMode.Trilight;
        // The sky band starts 45% of the way from day ambient to day fog and blends toward a fixed
        // blue-grey by night alpha.
        RenderSettings.ambientSkyColor = Color.Lerp(fogTarget, nightFogTarget, CurrentNightAlpha);
        RenderSettings.ambientEquatorColor = finalAmbient;
        RenderSettings.ambientGroundColor = finalAmbient * 0.55f;
        RenderSettings.ambientLight = finalAmbient;

        // The Ion Storm multiplies every ambient band by a blue tint, keeping 0.62 of red, 0.68 of
        // green and 0.95 of blue.
        if (ionStorm)
        {
            Color storm = new Color(0.62f, 0.68f, 0.95f, 1f);
            RenderSettings.ambientSkyColor *= storm;
            RenderSettings.ambientEquatorColor *= storm;
            RenderSettings.ambientGroundColor *= storm;
            RenderSettings.ambientLight *= storm;
        }

        // Fog setup
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        Color nightFog = new Color(14f / 255f, 16f / 255f, 26f / 255f);
        Color dayFog = baseDayFog;
        // A sandstorm mixes the fog 60% toward a sand colour; ground fog only lightens it 15%
        // toward white.
        if (IsSandstorm)
            dayFog = Color.Lerp(baseDayFog, new Color(0.80f, 0.62f, 0.40f), 0.6f);
        else if (CurrentGroundFog)
            dayFog = Color.Lerp(baseDayFog, Color.white, 0.15f);
        // The night weight is scaled by 0.85, so even full night keeps 15% of the day fog colour.
        RenderSettings.fogColor = Color.Lerp(dayFog, nightFog, CurrentNightAlpha * 0.85f);
        // Reapplied here because night alpha, weather and ground fog all feed the distances.
        ApplyFogDistances();

        // Update audio ambience
        UpdateAmbienceAudio();

        // Lightning during night storms in the wet biomes
        if (CurrentWeather == WeatherState.Storm && CurrentNightAlpha > 0.35f)
        {
            // Only these biomes get lightning, and only during a Storm with a night alpha above
            // 0.35; desert, arctic and unknown names never get it.
            if (activeBiome == "temperate" || activeBiome == "river" || activeBiome == "wasteland")
            {
                if (now >= nextLightningTime)
                {
                    // Schedule next lightning: 45–75s
                    nextLightningTime = now + UnityEngine.Random.Range(45f, 75f);
                    // This pass has already applied normal lighting, and the flash then overrides
                    // the sun.
                    TriggerLightning();
                }
            }
        }
    }

    private void TriggerLightning()
    {
        if (isLightningActive) return;
        isLightningActive = true;
        // The whole flash lasts 0.28 s, and UpdateLightning steps through it.
        lightningDuration = 0.28f;
        lightningTimer = 0f;
        lightningFlashes = 0;

        if (directionalLight != null)
        {
            directionalLight.intensity = 2.6f;
            // The flash colour stays until the final forced lighting pass in UpdateLightning
            // restores the normal sun colour.
            directionalLight.color = new Color(0.85f, 0.95f, 1f);
        }

        // Play thunder sound
        var audio = audioManager ?? (audioManager = FindAnyObjectByType<AudioManager>());
        if (audio != null) audio.PlayCue("Thunder");
    }

    private void UpdateLightning(float now)
    {
        if (!isLightningActive) return;
        // Advances by frame time, so a frame longer than a stage jumps straight past it.
        lightningTimer += Time.deltaTime;

        if (directionalLight != null)
        {
            // Timeline: bright 2.6 until 0.08 s, a dip to 0.8 until 0.14 s, a second strike at 2.1
            // until 0.22 s, then normal intensity until the flash ends at 0.28 s.
            if (lightningTimer < 0.08f)
            {
                directionalLight.intensity = 2.6f;
            }
            else if (lightningTimer < 0.14f)
            {
                directionalLight.intensity = 0.8f;
            }
            else if (lightningTimer < 0.22f)
            {
                directionalLight.intensity = 2.1f;
            }
            else
            {
                directionalLight.intensity = ComputeSunIntensity(CurrentNightAlpha);
            }
        }

        // The flag is cleared before the forced pass so UpdateLighting runs past its early return
        // and restores the sun's colour.
        if (lightningTimer >= lightningDuration)
        {
            isLightningActive = false;
            UpdateLighting(now, true);
        }
    }

    private void UpdateAmbienceAudio()
    {
        // Looks up the manager once and caches it; if none is found, the ambience is skipped.
        var audio = audioManager ?? (audioManager = FindAnyObjectByType<AudioManager>());
        if (audio == null) return;

        string desiredKey = null;
        float volume = 0.2f;
        if (CurrentWeather == WeatherState.Clear)
        {
            // Clear weather plays night ambience only past a 0.45 night alpha and otherwise
            // nothing; Light and Storm choose snow, wind or rain by biome, louder in a storm.
            if (CurrentNightAlpha > 0.45f) { desiredKey = "Night"; volume = 0.22f; }
        }
        else if (CurrentWeather == WeatherState.Light)
        {
            if (activeBiome == "arctic") { desiredKey = "Snow"; volume = 0.18f; }
            else if (activeBiome == "desert") { desiredKey = "Wind"; volume = 0.16f; }
            else { desiredKey = "Rain"; volume = 0.2f; }
        }
        else if (activeBiome == "arctic") { desiredKey = "Snow"; volume = 0.3f; }
        else if (activeBiome == "desert") { desiredKey = "Wind"; volume = 0.28f; }
        else { desiredKey = "Rain"; volume = 0.34f; }

        // Only a change of key reaches the manager, so going from Light to Storm in the same biome
        // keeps the volume set under Light.
        if (desiredKey != currentAmbienceKey)
        {
            currentAmbienceKey = desiredKey;
            if (string.IsNullOrEmpty(desiredKey)) audio.StopAmbience();
            else audio.SetAmbience(desiredKey, volume);
        }
    }
}

}
