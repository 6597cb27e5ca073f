/*
 * Draws a first-person HUD with Unity's immediate-mode OnGUI: crosshair or scope, hitmarker,
 * damage wedge, alert banner, a name and HP box, exit and ability buttons, a radar and a death
 * fade. Callers push state through the Set, Show, Clear and Hide methods, and each GUI pass only
 * reads that state and draws it, and only while the HUD is visible. Timed overlays keep a deadline
 * on Time.unscaledTime and count as shown while the current unscaled time is below it, so they
 * still expire when timeScale is zero. Textures and styles are built lazily inside the first draw
 * and the textures are destroyed in OnDestroy. Button clicks leave through the OnExitRequested and
 * OnSprintRequested delegates.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed class FpsHud : MonoBehaviour
    {
        /// <summary>
        /// Offset is in radar-radius units, with x to the right and y downward as GUI coordinates
        /// run, and stays within the unit circle because SetRadar drops anything beyond
        /// RadarRadiusStuds; Building only selects a larger square in DrawRadar.
        /// </summary>
        public readonly struct RadarBlip
        {
            public readonly Vector2 Offset;
            public readonly bool Friendly;
            public readonly bool Building;

            public RadarBlip(Vector2 offset, bool friendly, bool building)
            {
                Offset = offset; Friendly = friendly; Building = building;
            }
        }
        public const float HitmarkerSeconds = 0.25f;
        public const float KillmarkerSeconds = 0.5f;
        public const float AlertSeconds = 4f;
        public const float DamageArcSeconds = 1.1f;
        /// <summary>
        /// Radar range in world units; SetRadar compares squared distances against 60 * 60 = 3600
        /// and divides offsets by this value.
        /// </summary>
        public const double RadarRadiusStuds = 60.0;

        /// <summary>
        /// Gates the whole of OnGUI: while false nothing is drawn and neither button can be
        /// clicked.
        /// </summary>
        private bool isVisible;
        private string unitDisplayName = "UNIT";
        private float currentHp = 100f;
        /// <summary>
        /// SetData keeps this at 1 or more, so the HP ratio in OnGUI never divides by zero.
        /// </summary>
        private float maxHp = 100f;
        /// <summary>
        /// A 1x1 white texture that GUI.color tints; every solid bar, box and tick in the HUD is
        /// drawn with it.
        /// </summary>
        private Texture2D whitePixel;
        private Texture2D circleReticle;
        private Texture2D scopeMask;
        private Texture2D radarDisc;
        private Texture2D radarArrow;
        private GUIStyle labelStyle;
        private GUIStyle titleStyle;
        private GUIStyle exitButtonStyle;
        private CrosshairStyle crosshairStyle;
        private bool isScoped;

        /// <summary>
        /// While true, OnGUI draws the pause prompt in place of the crosshair, scope, turret marker
        /// and hitmarker, and the damage wedge is suppressed.
        /// </summary>
        private bool pointerResume;
        public bool PointerResumeVisible { get { return pointerResume; } }
        public void SetPointerResume(bool visible) { pointerResume = visible; }
        /// <summary>
        /// Raised when the top-right ✕ button is clicked; the null-conditional call makes an
        /// unassigned delegate harmless.
        /// </summary>
        public Action OnExitRequested;
        /// <summary>
        /// Raised only when the ability button is clicked while both the active and cooldown times
        /// are at or below 0.05 seconds.
        /// </summary>
        public Action OnSprintRequested;
        private bool turretMarkerVisible;
        /// <summary>
        /// Taken as GUI coordinates (origin top-left, y downward) and drawn as-is.
        /// </summary>
        private Vector2 turretMarkerPos;
        /// <summary>
        /// Unscaled-time deadline for the hitmarker; it counts as active while Time.unscaledTime is
        /// below it.
        /// </summary>
        private float hitmarkerUntil;
        private bool hitmarkerKill;
        private float alertUntil;
        private string alertText = string.Empty;
        private bool radarVisible;
        private readonly List<RadarBlip> radarBlips = new List<RadarBlip>();
        private bool radarHomeVisible;
        private Vector2 radarHomeDirection;
        /// <summary>
        /// Kept in the range -180 to 180 by ShowDamageFrom; 0 means straight ahead and positive
        /// means to the right.
        /// </summary>
        private float damageArcAngle;
        private float damageArcUntil;
        /// <summary>
        /// Clamped to 0..1; values above 0.01 also hide the damage wedge and alert banner.
        /// </summary>
        private float deathFade;
        private string deathBanner = string.Empty;
        private bool hasAbility;
        private string abilityLabel = "SPRINT";
        /// <summary>
        /// Remaining active and cooldown seconds. Nothing here counts them down, so the button text
        /// and readiness only change when SetAbility is called again.
        /// </summary>
        private float abilityActive;
        private float abilityCooldown;

        public bool IsVisible { get { return isVisible; } }
        /// <summary>
        /// Switches the instruction text, hides the turret legend and lifts the radar by 190
        /// pixels.
        /// </summary>
        public bool TouchMode { get; set; }
        public CrosshairStyle CurrentCrosshair { get { return crosshairStyle; } }
        public bool IsScoped { get { return isScoped; } }

        public void SetCrosshair(CrosshairStyle style) { crosshairStyle = style; }
        public void SetScoped(bool scoped) { isScoped = scoped; }

        public void SetTurretMarker(bool visible, Vector2 guiPosition)
        {
            turretMarkerVisible = visible;
            turretMarkerPos = guiPosition;
        }

        public bool TurretMarkerVisible { get { return turretMarkerVisible; } }
        /// <summary>Lifetime count of hit confirmations shown.</summary>
        public int HitmarkersShown { get; private set; }
        public int KillmarkersShown { get; private set; }
        public bool HitmarkerActive { get { return Time.unscaledTime < hitmarkerUntil; } }
        public bool HitmarkerIsKill { get { return hitmarkerKill; } }

        /// <summary>Brief reticle flare on a damage/kill confirmation. A kill outlasts and escalates a hit.</summary>
        public void ShowHitmarker(bool kill)
        {
            // A kill always takes over: it sets the red kill look and resets the deadline to now +
            // 0.5 s, even if a longer hit deadline was pending.
            if (kill)
            {
                KillmarkersShown++;
                hitmarkerKill = true;
                hitmarkerUntil = Time.unscaledTime + KillmarkerSeconds;
                return;
            }
            // Only HitmarkersShown is counted for a plain hit; kills increment KillmarkersShown
            // alone.
            HitmarkersShown++;
            // A hit never cuts a kill confirmation short.
            if (!hitmarkerKill || !HitmarkerActive)
                hitmarkerKill = false;
            // Max keeps the later deadline: in the example, 10.2 + 0.25 = 10.45 is less than 10.5,
            // so the kill still ends at 10.5. A hit after the kill has expired gets a normal 0.25
            // s.
            hitmarkerUntil = Mathf.Max(hitmarkerUntil, Time.unscaledTime + HitmarkerSeconds);
        }

        public string AlertText { get { return alertText; } }
        /// <summary>
        /// Visible only with non-empty text and an unexpired deadline; ClearAlert fails both tests.
        /// </summary>
        public bool AlertVisible { get { return !string.IsNullOrEmpty(alertText) && Time.unscaledTime < alertUntil; } }
        public bool RadarVisible { get { return radarVisible; } }
        public int RadarBlipCount { get { return radarBlips.Count; } }
        public RadarBlip GetRadarBlip(int index) { return radarBlips[index]; }
        public bool RadarHomeVisible { get { return radarHomeVisible; } }
        public Vector2 RadarHomeDirection { get { return radarHomeDirection; } }
        public float DeathFade { get { return deathFade; } }
        public string DeathBanner { get { return deathBanner; } }
        public bool DeathBannerVisible { get { return deathFade > 0.01f && !string.IsNullOrEmpty(deathBanner); } }
        public bool DamageArcVisible { get { return Time.unscaledTime < damageArcUntil; } }
        public float DamageArcAngle { get { return damageArcAngle; } }

        /// <summary>Critical HUD banner in a red tone, fades on its own.</summary>
        public void ShowAlert(string text)
        {
            // Null or empty text is ignored and leaves any current alert running. A repeated call
            // replaces the text and restarts the 4 s timer.
            if (string.IsNullOrEmpty(text)) return;
            alertText = text;
            alertUntil = Time.unscaledTime + AlertSeconds;
        }

        public void ClearAlert()
        {
            alertText = string.Empty;
            alertUntil = 0f;
        }

        /// <summary>
        /// Vignette/attenuation when the viewer's unit dies, plus an optional centred label.
        /// alpha is clamped to 0..1.
        /// </summary>
        public void SetDeathFade(float alpha, string banner)
        {
            // NaN and infinities become 0, which hides the fade; finite values are clamped, so 1.7
            // becomes 1 and -0.3 becomes 0.
            deathFade = float.IsNaN(alpha) || float.IsInfinity(alpha) ? 0f : Mathf.Clamp01(alpha);
            // A banner is stored only above 0.001, with "UNIT LOST" when none is given.
            // DeathBannerVisible needs more than 0.01, so an alpha of 0.005 stores a banner, draws
            // a faint fade and shows no text.
            deathBanner = deathFade > 0.001f ? (string.IsNullOrEmpty(banner) ? "UNIT LOST" : banner) : string.Empty;
        }

        /// <summary>Directional damage marker (degrees relative to camera forward).</summary>
        public void ShowDamageFrom(float angleDegrees)
        {
            // Non-finite angles are dropped, leaving any running wedge as it was.
            if (float.IsNaN(angleDegrees) || float.IsInfinity(angleDegrees)) return;
            // Wraps into -180..180: 270 gives Repeat(450, 360) = 90, then -90; -190 gives
            // Repeat(-10, 360) = 350, then 170; 180 itself becomes -180.
            damageArcAngle = Mathf.Repeat(angleDegrees + 180f, 360f) - 180f;
            // Each call restarts the full 1.1 s wedge at the new bearing.
            damageArcUntil = Time.unscaledTime + DamageArcSeconds;
        }

        /// <summary>
        /// Top-down minimap around 'center'. Friendly if entity.Owner == humanOwner; 'home' is a
        /// position in world space, rendered as a bearing chevron at radar edge.
        /// </summary>
        public void SetRadar(IReadOnlyList<ViewEntityDto> entities, WorldPosition center, long humanOwner, EntityKey self, Vector3? home)
        {
            // Everything is reset first, so a null list leaves the radar hidden and empty rather
            // than showing stale blips.
            radarBlips.Clear();
            radarVisible = false;
            radarHomeVisible = false;
            if (entities == null) return;
            radarVisible = true;
            // Squared range, so each entity is tested without a square root.
            double maxRange = RadarRadiusStuds * RadarRadiusStuds;
            for (int i = 0; i < entities.Count; i++)
            {
                ViewEntityDto entity = entities[i];
                if (entity == null) continue;
                // Entities with an invalid key, dead entities and non-finite positions are
                // skipped.
                if (!entity.Key.IsValid || !entity.IsAlive || !entity.Position.IsFinite) continue;
                // The viewer's own entity is filtered only when self is a valid key.
                if (self.IsValid && entity.Key.Equals(self)) continue;
                double dx = entity.Position.X - center.X;
                double dz = entity.Position.Z - center.Z;
                // Only the horizontal X/Z distance counts, and height is ignored; an entity
                // exactly 60 away is kept.
                if (dx * dx + dz * dz > maxRange) continue;
                // The radar is not rotated with the camera. Worked example: an entity 30 east (dx
                // = 30) and 30 along +Z (dz = 30) gives (0.5, -0.5), which is up and right on
                // screen because GUI y grows downward.
                Vector2 offset = new Vector2((float)(dx / RadarRadiusStuds), (float)(-dz / RadarRadiusStuds));
                // An entity is friendly only when its Owner equals humanOwner; every other owner
                // is drawn as hostile.
                radarBlips.Add(new RadarBlip(offset, entity.Owner == humanOwner, entity.Kind == EntityKind.Building));
            }
            if (home.HasValue)
            {
                // The double centre is cast to float before subtracting, and height is ignored
                // just as for blips.
                float homeX = home.Value.x - (float)center.X;
                float homeZ = home.Value.z - (float)center.Z;
                Vector2 dir = new Vector2(homeX, -homeZ);
                // Within 1 world unit of the centre (squared length at most 1) no chevron is
                // shown, so a zero vector is never normalised.
                if (dir.sqrMagnitude > 1f)
                {
                    radarHomeVisible = true;
                    radarHomeDirection = dir.normalized;
                }
            }
        }

        /// <summary>Degrees from forward to a world direction, signed (right = positive).</summary>
        public static float DamageAngleDegrees(Vector3 cameraForward, Vector3 worldDirection)
        {
            // Both vectors are flattened onto the ground plane, so camera pitch and vertical
            // offset do not skew the bearing.
            Vector3 flatF = new Vector3(cameraForward.x, 0f, cameraForward.z);
            Vector3 flatD = new Vector3(worldDirection.x, 0f, worldDirection.z);
            // Near-vertical input has no usable horizontal direction and yields 0, which means
            // straight ahead.
            if (flatF.sqrMagnitude < 1e-6f || flatD.sqrMagnitude < 1e-6f) return 0f;
            // Signed about world up, so the result runs from -180 to 180. For example, forward
            // (0,0,1) and direction (1,0,0) give 90, which is to the right.
            return Vector3.SignedAngle(flatF, flatD, Vector3.up);
        }

        /// <summary>
        /// The unit's signature ability: a labelled bottom-right button that greys out while active
        /// or cooling down.
        /// </summary>
        public void SetAbility(bool available, string label, double activeSeconds, double cooldownSeconds)
        {
            hasAbility = available;
            // The label is uppercased for the button and lowercased again for the keyboard hint;
            // null or empty falls back to "SPRINT".
            abilityLabel = string.IsNullOrEmpty(label) ? "SPRINT" : label.ToUpperInvariant();
            // Negative times are clamped to 0, which counts as ready.
            abilityActive = (float)Math.Max(0d, activeSeconds);
            abilityCooldown = (float)Math.Max(0d, cooldownSeconds);
        }

        public string AbilityButtonText
        {
            get
            {
                // Active time wins over cooldown, and anything at or below 0.05 s counts as
                // finished. CeilToInt rounds up, so 2.3 s active shows "SPRINT 3s" and 0.06 s
                // cooldown shows "SPRINT CD 1s".
                if (abilityActive > 0.05f) return abilityLabel + " " + Mathf.CeilToInt(abilityActive) + "s";
                if (abilityCooldown > 0.05f) return abilityLabel + " CD " + Mathf.CeilToInt(abilityCooldown) + "s";
                return abilityLabel;
            }
        }

        public bool HasAbility { get { return hasAbility; } }

        public void SetData(bool visible, string displayName, double hp, double maxHitPoints)
        {
            // When hiding, the name and HP are left untouched and reappear until the next visible
            // SetData.
            isVisible = visible;
            if (visible)
            {
                unitDisplayName = !string.IsNullOrEmpty(displayName) ? displayName.ToUpperInvariant() : "UNIT";
                // Negative HP is shown as 0, and max HP is at least 1, which protects the ratio
                // division.
                currentHp = (float)Math.Max(0d, hp);
                maxHp = (float)Math.Max(1d, maxHitPoints);
            }
        }

        public void Hide()
        {
            // Clears the alert, radar, damage wedge and death fade. The hitmarker deadline, turret
            // marker, scope, crosshair, ability and pointer-resume state are kept for the next
            // show.
            isVisible = false;
            ClearAlert();
            radarBlips.Clear(); radarVisible = false; radarHomeVisible = false;
            damageArcUntil = 0f;
            SetDeathFade(0f, string.Empty);
        }

        private void EnsureTextures()
        {
            // Each asset is created only when missing. GUIStyle copies of GUI.skin are built here
            // because GUI.skin may only be read during OnGUI, and this method is only called from
            // there.
            if (whitePixel == null) { whitePixel = new Texture2D(1, 1); whitePixel.SetPixel(0, 0, Color.white); whitePixel.Apply(); }
            if (circleReticle == null) circleReticle = CreateCircleReticle();
            if (scopeMask == null) scopeMask = CreateScopeMask();
            if (radarDisc == null) radarDisc = CreateRadarDisc();
            if (radarArrow == null) radarArrow = CreateRadarArrow();

            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12, fontStyle = FontStyle.Bold };
                labelStyle.normal.textColor = Color.white;
            }
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold };
                titleStyle.normal.textColor = new Color(1f, 0.85f, 0.3f, 1f);
            }
            if (exitButtonStyle == null)
            {
                exitButtonStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
                exitButtonStyle.normal.textColor = Color.white;
                exitButtonStyle.hover.textColor = new Color(1f, 0.45f, 0.45f, 1f);
            }
        }

        private void OnGUI()
        {
            if (!isVisible) return;

            // Resources are created on the first visible draw, so a HUD that is never shown
            // allocates nothing.
            EnsureTextures();
            float screenW = Screen.width;
            float screenH = Screen.height;
            float centerX = screenW * 0.5f;
            float centerY = screenH * 0.5f;

            // Drawing order matters: later GUI calls paint over earlier ones, so the death fade
            // drawn last darkens everything, buttons included.
            if (pointerResume)
                DrawResumePrompt(screenW, screenH, centerX, centerY);
            else
            {
                if (isScoped)
                    DrawScopeOverlay(screenW, screenH, centerX, centerY);
                else
                    DrawCrosshair(centerX, centerY);
                // The turret marker is hidden under the scope, since the scope overlay covers the
                // screen edges.
                if (turretMarkerVisible && !isScoped) DrawTurretMarker();
                if (HitmarkerActive) DrawHitmarker(centerX, centerY);
            }
            // The damage wedge is skipped while paused, and both the wedge and the alert are
            // skipped once the death fade passes 0.01.
            if (!pointerResume && deathFade <= 0.01f && DamageArcVisible) DrawDamageArc(centerX, centerY);
            if (AlertVisible && deathFade <= 0.01f) DrawAlertBanner(centerX, screenW);

            // Status box, 240 by 65 pixels, centred horizontally and 25 pixels above the bottom of
            // the full screen rather than the safe area.
            float boxW = 240f; float boxH = 65f;
            float boxX = centerX - (boxW * 0.5f); float boxY = screenH - boxH - 25f;
            GUI.color = new Color(0.08f, 0.10f, 0.12f, 0.75f); GUI.DrawTexture(new Rect(boxX, boxY, boxW, boxH), whitePixel);
            GUI.color = new Color(0.4f, 0.45f, 0.5f, 0.5f);
            GUI.DrawTexture(new Rect(boxX, boxY, boxW, 1), whitePixel); GUI.DrawTexture(new Rect(boxX, boxY + boxH - 1, boxW, 1), whitePixel);
            GUI.DrawTexture(new Rect(boxX, boxY, 1, boxH), whitePixel); GUI.DrawTexture(new Rect(boxX + boxW - 1, boxY, 1, boxH), whitePixel);

            GUI.color = Color.white;
            GUI.Label(new Rect(boxX, boxY + 4, boxW, 20), unitDisplayName, titleStyle);

            float barW = 200f; float barH = 14f;
            float hpBarX = boxX + (boxW - barW) * 0.5f; float hpBarY = boxY + 26f;
            GUI.color = new Color(0.15f, 0.15f, 0.15f, 0.9f);
            GUI.DrawTexture(new Rect(hpBarX, hpBarY, barW, barH), whitePixel);

            // The colour bands are exclusive at their boundaries: 30 / 120 = 0.25 is not above
            // 0.25, so it is red; 0.26 is yellow; above 0.5 is green.
            float ratio = Mathf.Clamp01(currentHp / maxHp);
            GUI.color = ratio > 0.5f ? new Color(0.2f, 0.85f, 0.3f, 1f) : ratio > 0.25f ? new Color(0.95f, 0.75f, 0.1f, 1f) : new Color(0.9f, 0.2f, 0.15f, 1f);
            // The fill is inset by 1 pixel on each side and its width scales with the ratio, so it
            // is empty at 0 HP.
            GUI.DrawTexture(new Rect(hpBarX + 1, hpBarY + 1, (barW - 2) * ratio, barH - 2), whitePixel);

            GUI.color = Color.white;
            // Rounded up, so 0.4 HP still reads 1 and a unit is not shown at 0 while it is still
            // alive.
            GUI.Label(new Rect(hpBarX, hpBarY - 1, barW, barH), Mathf.CeilToInt(currentHp) + " / " + Mathf.CeilToInt(maxHp), labelStyle);

            string instructions = TouchMode
                ? "Tap ✕ to return to RTS"
                : (hasAbility ? "[ESC]/[I] exit  ·  [Shift] " + abilityLabel.ToLowerInvariant() : "[ESC] or [I] to exit to RTS");
            GUI.color = new Color(0.75f, 0.75f, 0.75f, 0.8f);
            GUI.Label(new Rect(boxX, boxY + 44f, boxW, 16f), instructions, labelStyle);

            // The exit button sits 16 pixels inside the top-right corner of the safe area reported
            // by FpsTouchControls.
            Rect safe = FpsTouchControls.GetSafeAreaGui();
            float exitSize = 34f;
            float exitX = safe.xMax - exitSize - 16f;
            float exitY = safe.yMin + 16f;
            Rect exitRect = new Rect(exitX, exitY, exitSize, exitSize);
            GUI.color = new Color(0.12f, 0.14f, 0.16f, 0.85f);
            GUI.DrawTexture(exitRect, whitePixel);
            GUI.color = new Color(0.6f, 0.65f, 0.7f, 0.75f);
            GUI.DrawTexture(new Rect(exitX, exitY, exitSize, 1), whitePixel);
            GUI.DrawTexture(new Rect(exitX, exitY + exitSize - 1, exitSize, 1), whitePixel);
            GUI.DrawTexture(new Rect(exitX, exitY, 1, exitSize), whitePixel);
            GUI.DrawTexture(new Rect(exitX + exitSize - 1, exitY, 1, exitSize), whitePixel);
            GUI.color = Color.white;
            // GUI.Button returns true only on the click event, so the delegate fires once per
            // click, not every frame.
            if (GUI.Button(exitRect, "✕", exitButtonStyle)) OnExitRequested?.Invoke();

            // Signature-ability button (bottom right, clear of the exit).
            if (hasAbility)
            {
                float abilityW = 120f; float abilityH = 52f;
                // The ability button sits 24 pixels from the safe area's right edge and 100 pixels
                // above its bottom, well below the exit button.
                Rect abilityRect = new Rect(safe.xMax - abilityW - 24f, safe.yMax - abilityH - 100f, abilityW, abilityH);
                // Uses the same 0.05 s threshold as AbilityButtonText, so the label and readiness
                // always agree.
                bool abilityReady = abilityActive <= 0.05f && abilityCooldown <= 0.05f;
                // Fill colour: green while active, dark while ready, grey while cooling down; the
                // yellow border is reserved for the ready state.
                GUI.color = abilityActive > 0.05f
                    ? new Color(0.2f, 0.55f, 0.25f, 0.9f)
                    : (abilityReady ? new Color(0.12f, 0.14f, 0.16f, 0.85f) : new Color(0.25f, 0.25f, 0.25f, 0.7f));
                GUI.DrawTexture(abilityRect, whitePixel);
                GUI.color = abilityReady ? new Color(1f, 0.85f, 0.3f, 0.9f) : new Color(0.6f, 0.65f, 0.7f, 0.6f);
                GUI.DrawTexture(new Rect(abilityRect.x, abilityRect.y, abilityW, 1), whitePixel);
                GUI.DrawTexture(new Rect(abilityRect.x, abilityRect.yMax - 1f, abilityW, 1), whitePixel);
                GUI.DrawTexture(new Rect(abilityRect.x, abilityRect.y, 1, abilityH), whitePixel);
                GUI.DrawTexture(new Rect(abilityRect.xMax - 1f, abilityRect.y, 1, abilityH), whitePixel);
                GUI.color = Color.white;
                // GUI.Button is evaluated first, so the button still takes the click when not
                // ready; the click is only forwarded when ready.
                if (GUI.Button(abilityRect, AbilityButtonText, exitButtonStyle) && abilityReady) OnSprintRequested?.Invoke();
            }

            // The radar uses the same safe rect as the buttons, and the death fade goes last so it
            // covers the whole HUD.
            if (radarVisible) DrawRadar(safe);
            if (deathFade > 0.001f) DrawDeathFade(screenW, screenH, centerX, centerY);
            GUI.color = Color.white;
        }

        // ---------------- spatial RTS feedback overlays ----------------
        private void DrawDamageArc(float centerX, float centerY)
        {
            // t runs from 1 to 0 over the 1.1 s lifetime. Alpha falls from 0.9 to 0.35 while the
            // tick thickness grows from 4 to 10 pixels.
            float t = Mathf.Clamp01((damageArcUntil - Time.unscaledTime) / DamageArcSeconds);
            // The wedge sits at 34% of the shorter screen side, so it scales with resolution and
            // stays on screen in portrait too.
            float radius = Mathf.Min(Screen.width, Screen.height) * 0.34f;
            float thickness = Mathf.Lerp(10f, 4f, t);
            GUI.color = new Color(0.95f, 0.15f, 0.12f, 0.35f + 0.55f * t);
            // A small wedge of ticks centred on the hit bearing.
            for (int s = 0; s < 7; s++)
            {
                // Seven ticks 8 degrees apart, spanning from bearing - 24 to bearing + 24. For a
                // bearing of 90 the ticks run from 66 to 114 degrees.
                float a = damageArcAngle - 28f + (56f * (s + 0.5f)) / 7f;
                // RotateAroundPivot changes GUI.matrix, so it is saved and restored around each
                // tick to keep the rotations from stacking.
                Matrix4x4 prev = GUI.matrix;
                GUIUtility.RotateAroundPivot(a, new Vector2(centerX, centerY));
                // Each tick is drawn above the centre at the radius. At rotation 0 it points
                // straight up, meaning camera forward, and positive angles turn clockwise, to the
                // right.
                GUI.DrawTexture(new Rect(centerX - thickness * 0.5f, centerY - radius - thickness, thickness, thickness * 2.2f), whitePixel);
                GUI.matrix = prev;
            }
            GUI.color = Color.white;
        }

        private void DrawAlertBanner(float centerX, float screenW)
        {
            // The banner width is capped at 520 pixels and leaves 20-pixel margins on narrow
            // screens.
            float w = Mathf.Min(520f, screenW - 40f);
            Rect rect = new Rect(centerX - w * 0.5f, 18f, w, 34f);
            GUI.color = new Color(0.45f, 0.06f, 0.05f, 0.9f);
            GUI.DrawTexture(rect, whitePixel);
            GUI.color = new Color(1f, 0.30f, 0.25f, 0.95f);
            GUI.DrawTexture(new Rect(rect.x, rect.y, w, 2), whitePixel);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 2f, w, 2), whitePixel);
            GUI.color = new Color(1f, 0.92f, 0.88f, 1f);
            GUI.Label(rect, alertText, labelStyle);
            GUI.color = Color.white;
        }

        private void DrawRadar(Rect safe)
        {
            // Touch mode lifts the radar by a further 190 pixels above the safe area's bottom.
            float bottomInset = 18f + (TouchMode ? 190f : 0f);
            float size = 132f;
            // A 132-pixel square in the bottom-left of the safe area; r = 66 is the on-screen
            // radar radius.
            Rect frame = new Rect(safe.xMin + 18f, safe.yMax - size - bottomInset, size, size);
            Vector2 c = frame.center;
            float r = size * 0.5f;

            GUI.color = new Color(0.05f, 0.07f, 0.09f, 0.62f);
            GUI.DrawTexture(frame, radarDisc);
            GUI.color = new Color(0.5f, 0.55f, 0.6f, 0.45f);
            GUI.DrawTexture(frame, circleReticle);

            for (int i = 0; i < radarBlips.Count; i++)
            {
                RadarBlip blip = radarBlips[i];
                float s = blip.Building ? 7f : 5f;
                // Offsets are scaled by r, so an offset of 0.5 lands 33 pixels from the centre and
                // an entity 60 units away lands on the rim.
                Vector2 p = c + new Vector2(blip.Offset.x * r, blip.Offset.y * r);
                GUI.color = blip.Friendly
                    ? new Color(0.3f, 0.95f, 0.4f, 0.95f)
                    : new Color(0.95f, 0.25f, 0.2f, 0.95f);
                GUI.DrawTexture(new Rect(p.x - s * 0.5f, p.y - s * 0.5f, s, s), whitePixel);
            }

            if (radarHomeVisible)
            {
                // Bearing measured clockwise from up: direction (0, -1), which is up on screen,
                // gives Atan2(0, 1) = 0, and (1, 0), to the right, gives 90.
                float angle = Mathf.Atan2(radarHomeDirection.x, -radarHomeDirection.y) * Mathf.Rad2Deg;
                Matrix4x4 prev = GUI.matrix;
                GUIUtility.RotateAroundPivot(angle, c);
                GUI.color = new Color(1f, 0.8f, 0.25f, 0.95f);
                // The arrow is placed at the top rim before rotation, so rotating it about the
                // centre moves it around the rim toward home.
                GUI.DrawTexture(new Rect(c.x - 7f, c.y - r - 2f, 14f, 12f), radarArrow);
                GUI.matrix = prev;
            }
            GUI.color = Color.white;
        }

        private void DrawDeathFade(float screenW, float screenH, float centerX, float centerY)
        {
            // A dark red wash whose alpha reaches 0.9 at full fade.
            GUI.color = new Color(0.32f, 0f, 0f, deathFade * 0.9f);
            GUI.DrawTexture(new Rect(0f, 0f, screenW, screenH), whitePixel);
            if (DeathBannerVisible)
            {
                // Banner alpha rises twice as fast as the fade, so the text is fully opaque from a
                // fade of 0.5.
                GUI.color = new Color(1f, 0.85f, 0.8f, Mathf.Clamp01(deathFade * 2f));
                GUI.Label(new Rect(centerX - 240f, centerY - 24f, 480f, 48f), deathBanner, titleStyle);
            }
            GUI.color = Color.white;
        }

        private void DrawTurretMarker()
        {
            // A hollow 14-pixel square with 2-pixel sides, centred on the caller's GUI position.
            float x = turretMarkerPos.x - 7f;
            float y = turretMarkerPos.y - 7f;
            GUI.color = new Color(1f, 0.75f, 0.2f, 0.9f);
            GUI.DrawTexture(new Rect(x, y, 14f, 2f), whitePixel);
            GUI.DrawTexture(new Rect(x, y + 14f - 2f, 14f, 2f), whitePixel);
            GUI.DrawTexture(new Rect(x, y, 2f, 14f), whitePixel);
            GUI.DrawTexture(new Rect(x + 14f - 2f, y, 2f, 14f), whitePixel);
            GUI.color = Color.white;
            // The legend appears only outside touch mode, just below the screen centre; the null
            // check covers a call before the styles exist.
            if (!TouchMode && labelStyle != null)
            {
                GUI.color = new Color(0.85f, 0.85f, 0.85f, 0.8f);
                GUI.Label(new Rect(Screen.width * 0.5f - 70f, Screen.height * 0.5f + 28f, 140f, 16f),
                    "○ aim   ■ turret", labelStyle);
                GUI.color = Color.white;
            }
        }

        private void DrawHitmarker(float centerX, float centerY)
        {
            // Red for a kill and white for a hit, matching the flag ShowHitmarker keeps.
            GUI.color = hitmarkerKill ? new Color(1f, 0.2f, 0.15f, 0.95f) : new Color(1f, 1f, 1f, 0.95f);
            Matrix4x4 prev = GUI.matrix;
            // Four ticks at 45, 135, 225 and 315 degrees, each running from 6 to 13 pixels from
            // the centre, form an X. The matrix is restored after each tick because rotations
            // stack.
            for (int i = 0; i < 4; i++)
            {
                GUIUtility.RotateAroundPivot(45f + 90f * i, new Vector2(centerX, centerY));
                GUI.DrawTexture(new Rect(centerX + 6f, centerY - 1f, 7f, 2f), whitePixel);
                GUI.matrix = prev;
            }
            GUI.color = Color.white;
        }

        private void DrawResumePrompt(float screenW, float screenH, float centerX, float centerY)
        {
            // Dims the whole screen behind a fixed 320 by 76 box; no click handling happens here.
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(new Rect(0f, 0f, screenW, screenH), whitePixel);
            Rect box = new Rect(centerX - 160f, centerY - 38f, 320f, 76f);
            GUI.color = new Color(0.08f, 0.10f, 0.12f, 0.9f);
            GUI.DrawTexture(box, whitePixel);
            GUI.color = new Color(0.4f, 0.45f, 0.5f, 0.7f);
            GUI.DrawTexture(new Rect(box.x, box.y, 320f, 1), whitePixel);
            GUI.DrawTexture(new Rect(box.x, box.yMax - 1f, 320f, 1), whitePixel);
            GUI.DrawTexture(new Rect(box.x, box.y, 1, 76f), whitePixel);
            GUI.DrawTexture(new Rect(box.xMax - 1f, box.y, 1, 76f), whitePixel);
            GUI.color = Color.white;
            GUI.Label(new Rect(box.x, box.y + 12f, 320f, 22f), "PAUSED - POINTER RELEASED", titleStyle);
            GUI.color = new Color(0.85f, 0.85f, 0.85f, 0.9f);
            GUI.Label(new Rect(box.x, box.y + 40f, 320f, 22f), "Click to resume", labelStyle);
            GUI.color = Color.white;
        }

        private void DrawCrosshair(float centerX, float centerY)
        {
            GUI.color = new Color(1f, 1f, 1f, 0.85f);
            // Scope and None draw nothing here; any other value, such as a plain cross style,
            // falls to the default small cross.
            switch (crosshairStyle)
            {
                case CrosshairStyle.Dot:
                    GUI.DrawTexture(new Rect(centerX - 1.5f, centerY - 1.5f, 3f, 3f), whitePixel);
                    break;
                case CrosshairStyle.Circle:
                    GUI.DrawTexture(new Rect(centerX - 14f, centerY - 14f, 28f, 28f), circleReticle);
                    GUI.DrawTexture(new Rect(centerX - 1f, centerY - 1f, 2f, 2f), whitePixel);
                    break;
                case CrosshairStyle.Shotgun:
                    DrawCrossTicks(centerX, centerY, 16f, 8f, 1.5f);
                    GUI.DrawTexture(new Rect(centerX - 1f, centerY - 1f, 2f, 2f), whitePixel);
                    break;
                case CrosshairStyle.Scope:
                    break;
                case CrosshairStyle.None:
                    break;
                default:
                    DrawCrossTicks(centerX, centerY, 10f, 4f, 2f);
                    break;
            }
        }

        /// <summary>
        /// Four bars leave an empty gap around the centre. For Shotgun (size 16, gap 8), the left
        /// bar runs from centerX - 24 to centerX - 8.
        /// </summary>
        private void DrawCrossTicks(float centerX, float centerY, float size, float gap, float thickness)
        {
            GUI.DrawTexture(new Rect(centerX - gap - size, centerY - thickness * 0.5f, size, thickness), whitePixel);
            GUI.DrawTexture(new Rect(centerX + gap, centerY - thickness * 0.5f, size, thickness), whitePixel);
            GUI.DrawTexture(new Rect(centerX - thickness * 0.5f, centerY - gap - size, thickness, size), whitePixel);
            GUI.DrawTexture(new Rect(centerX - thickness * 0.5f, centerY + gap, thickness, size), whitePixel);
        }

        private void DrawScopeOverlay(float screenW, float screenH, float centerX, float centerY)
        {
            // The scope circle fills the shorter screen side. Landscape screens get black bars on
            // the left and right, portrait screens on the top and bottom, and square screens get
            // none.
            float r = Mathf.Min(screenW, screenH) * 0.5f;
            GUI.color = Color.black;
            if (screenW > screenH)
            {
                GUI.DrawTexture(new Rect(0f, 0f, centerX - r, screenH), whitePixel);
                GUI.DrawTexture(new Rect(centerX + r, 0f, screenW - centerX - r, screenH), whitePixel);
            }
            else if (screenH > screenW)
            {
                GUI.DrawTexture(new Rect(0f, 0f, screenW, centerY - r), whitePixel);
                GUI.DrawTexture(new Rect(0f, centerY + r, screenW, screenH - centerY - r), whitePixel);
            }
            GUI.color = Color.white;
            // The mask is clear in the middle and darkens toward the circle's edge and corners,
            // blending into the black bars.
            GUI.DrawTexture(new Rect(centerX - r, centerY - r, r * 2f, r * 2f), scopeMask);

            GUI.color = new Color(0.05f, 0.05f, 0.05f, 0.9f);
            // Crosshair lines reach 92% of the scope radius and stop 6 pixels short of the centre,
            // where a 2-pixel dot is drawn.
            float reticleRadius = r * 0.92f;
            float gap = 6f;
            GUI.DrawTexture(new Rect(centerX - reticleRadius, centerY - 0.5f, reticleRadius - gap, 1f), whitePixel);
            GUI.DrawTexture(new Rect(centerX + gap, centerY - 0.5f, reticleRadius - gap, 1f), whitePixel);
            GUI.DrawTexture(new Rect(centerX - 0.5f, centerY - reticleRadius, 1f, reticleRadius - gap), whitePixel);
            GUI.DrawTexture(new Rect(centerX - 0.5f, centerY + gap, 1f, reticleRadius - gap), whitePixel);
            GUI.DrawTexture(new Rect(centerX - 1f, centerY - 1f, 2f, 2f), whitePixel);
            GUI.color = Color.white;
        }

        private static Texture2D CreateCircleReticle()
        {
            // Ring texture: pixel distances are normalised by 31.5, so 1.0 is the inscribed
            // circle's edge.
            Texture2D t = new Texture2D(64, 64);
            float center = 31.5f;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center;
                    // Alpha peaks at 1 at a normalised distance of 0.78 and falls linearly to 0 at
                    // 0.71 and 0.85, giving a soft ring.
                    float strip = 1f - Mathf.Clamp01(Mathf.Abs(dist - 0.78f) / 0.07f);
                    t.SetPixel(x, y, new Color(1, 1, 1, strip));
                }
            t.Apply();
            return t;
        }

        private static Texture2D CreateRadarDisc()
        {
            // Radar background disc, normalised the same way with 63.5 as the radius.
            Texture2D t = new Texture2D(128, 128);
            float center = 63.5f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center;
                    // Opaque out to a normalised distance of 0.9, fading to 0 at 1.0; the square's
                    // corners are fully transparent.
                    float a = 1f - Mathf.Clamp01((dist - 0.9f) / 0.1f);
                    t.SetPixel(x, y, new Color(1, 1, 1, a));
                }
            t.Apply();
            return t;
        }

        private static Texture2D CreateRadarArrow()
        {
            Texture2D t = new Texture2D(16, 16);
            float center = 7.5f;
            for (int row = 0; row < 16; row++)
            {
                // Triangle: row 0 has a half-width of 7.5 (full width) and row 15 has 0.5.
                // Texture2D row 0 is the bottom, so the wide base sits at the bottom of the drawn
                // rect and the point faces up, away from the radar rim.
                float half = Mathf.Max(0.5f, ((15 - row) / 15f) * center);
                for (int col = 0; col < 16; col++)
                {
                    bool fill = Mathf.Abs(col - center) <= half;
                    t.SetPixel(col, row, new Color(1, 1, 1, fill ? 1f : 0f));
                }
            }
            t.Apply();
            return t;
        }

        private static Texture2D CreateScopeMask()
        {
            Texture2D t = new Texture2D(128, 128);
            float center = 63.5f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center;
                    // Alpha is 0 inside a normalised distance of 0.84, ramps to 1 at 0.96 and
                    // stays opaque beyond, so the square's corners are solid black.
                    float a = Mathf.Clamp01((dist - 0.84f) / 0.12f);
                    t.SetPixel(x, y, new Color(0f, 0f, 0f, a));
                }
            t.Apply();
            return t;
        }

        private void OnDestroy()
        {
            // Textures created at runtime are not freed with the component, so each one is
            // destroyed explicitly; the GUIStyles are plain managed objects and need nothing.
            if (whitePixel != null) { Destroy(whitePixel); whitePixel = null; }
            if (circleReticle != null) { Destroy(circleReticle); circleReticle = null; }
            if (scopeMask != null) { Destroy(scopeMask); scopeMask = null; }
            if (radarDisc != null) { Destroy(radarDisc); radarDisc = null; }
            if (radarArrow != null) { Destroy(radarArrow); radarArrow = null; }
        }
    }
}
