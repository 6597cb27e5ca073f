/*
 * Draws the minimap each refresh from the bound view projection: roads as rotated thin bars, one
 * square blip per living entity the local player owns or can see, the camera's ground footprint
 * and a fading alert ping. World X and Z map linearly onto the square from the map origin, using
 * the blueprint's size (768 by 768 until a blueprint arrives); TryScreenToWorld and WorldToMinimap
 * are the two directions of that mapping. Each refresh reads the mouse first, so a left press that
 * starts on the map steers the camera and a right press sends a move order. Road bars and blips
 * are pooled Images that are grown on demand and hidden when unused, never destroyed.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Input;
using QuariRen.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The bottom-left minimap, north up: roads, entity blips (own, allied, enemy, neutral),
    /// the camera's ground frame and alert pings; on low power the radar goes offline. A left
    /// click or drag jumps the camera there; a right click orders the selection to move there.
    /// </summary>
    public sealed class MinimapPanel : HudPanel
    {
        private static readonly Color OwnColor = new Color(0.45f, 0.9f, 0.45f, 1f);
        private static readonly Color AllyColor = new Color(0.4f, 0.7f, 1f, 1f);
        private static readonly Color EnemyColor = new Color(1f, 0.35f, 0.3f, 1f);
        private static readonly Color NeutralColor = new Color(0.8f, 0.8f, 0.75f, 1f);
        private static readonly Color RoadColor = new Color(0.45f, 0.42f, 0.36f, 1f);
        /// <summary>
        /// How long an alert ping stays visible after ShowAlert, measured in unscaled time.
        /// </summary>
        public const float PingSeconds = 3f;

        /// <summary>
        /// Pooled blip images reused in order each refresh; only the first ones drawn this refresh
        /// are active.
        /// </summary>
        private readonly List<Image> blips = new List<Image>();
        private readonly List<Image> roadSegments = new List<Image>();
        private Func<ViewProjection> view;
        private FogView fog;
        private IRtsCamera cameraView;
        private Action<WorldPosition> cameraAction;
        private Func<WorldPosition, bool> orderAction;
        private IHudSelectionHostView host;
        private IHudEconomyView economy;
        private IReadOnlyList<Vector2[]> roads;
        private double mapWidth = 768d, mapHeight = 768d;
        private bool dragging;
        /// <summary>
        /// Starts far in the past, so no ping shows until ShowAlert is first called.
        /// </summary>
        private float pingAt = -100f;
        private WorldPosition ping;
        private Image map;
        private Image frame;
        private Image pingMark;
        private Text offline;

        /// <summary>Side of the square map in canvas units.</summary>
        public float Size { get { return TouchLayout ? 132f : 200f; } }

        /// <summary>Bottom-left width the minimap takes, with its margins.</summary>
        public float ReservedWidth { get { return Size + 16f; } }

        /// <summary>Height of the minimap's top edge above the bottom of the screen.</summary>
        public float TopEdge { get { return 8f + Size; } }

        protected override int SortingOrder { get { return 10; } }

        public void Bind(Func<ViewProjection> currentView) { view = currentView; }

        public void SetFogView(FogView fogView) { fog = fogView; }

        public void SetCameraView(IRtsCamera rtsCamera) { cameraView = rtsCamera; }

        public void SetCameraAction(Action<WorldPosition> jump) { cameraAction = jump; }

        public void SetOrderAction(Func<WorldPosition, bool> order) { orderAction = order; }

        /// <summary>
        /// A null blueprint is ignored and keeps the previous map size; otherwise roads are
        /// redrawn, because their minimap positions depend on the map's dimensions.
        /// </summary>
        public void SetBlueprint(MapBlueprint blueprint)
        {
            if (blueprint == null) return;
            mapWidth = blueprint.MapWidth;
            mapHeight = blueprint.MapHeight;
            DrawRoads();
        }

        public void SetRoads(IReadOnlyList<Vector2[]> mapRoads)
        {
            // The map view rebuilds its list in place, so a copy is kept.
            roads = mapRoads == null ? null : new List<Vector2[]>(mapRoads);
            DrawRoads();
        }

        public void SetHostView(IHudSelectionHostView hostView) { host = hostView; }

        public void SetEconomyView(IHudEconomyView view) { economy = view; }

        /// <summary>
        /// Unscaled time keeps the ping's three-second lifetime running even when game time is
        /// paused or scaled.
        /// </summary>
        public void ShowAlert(WorldPosition where)
        {
            ping = where;
            pingAt = Time.unscaledTime;
        }

        /// <summary>Clears pings, blips and a drag in progress; the map's size and roads stay for a rebind.</summary>
        public void ResetMatchLifecycle()
        {
            pingAt = -100f;
            dragging = false;
            foreach (Image blip in blips) MenuKit.SetActive(blip, false);
        }

        /// <summary>
        /// The world point under a screen position inside the minimap's screen rectangle (x maps
        /// to world X, y to world Z, from the map's origin); false outside it or for an empty map.
        /// </summary>
        public static bool TryScreenToWorld(Vector2 screen, Rect minimapScreen, double width, double height, out WorldPosition world)
        {
            world = default(WorldPosition);
            if (minimapScreen.width <= 0f || minimapScreen.height <= 0f || !(width > 0d) || !(height > 0d) || !minimapScreen.Contains(screen)) return false;
            // Example: a 200-pixel map at (8, 8) on a 768 by 768 world, with the pointer at (108,
            // 58), gives u 0.5 and v 0.25, so world (384, 0, 192).
            double u = (screen.x - minimapScreen.x) / minimapScreen.width;
            double v = (screen.y - minimapScreen.y) / minimapScreen.height;
            world = new WorldPosition(u * width, 0d, v * height);
            return true;
        }

        /// <summary>A world point in minimap units (0..size on each axis), clamped to the map.</summary>
        public static Vector2 WorldToMinimap(double x, double z, float size, double width, double height)
        {
            // Example: x 384, z 192 on a 768 by 768 map at size 200 gives (100, 50); x -10 clamps
            // to 0, so off-map points sit on the edge.
            if (!(width > 0d) || !(height > 0d)) return Vector2.zero;
            return new Vector2(size * Mathf.Clamp01((float)(x / width)), size * Mathf.Clamp01((float)(z / height)));
        }

        /// <summary>The minimap's rectangle in screen pixels.</summary>
        private Rect ScreenRect
        {
            get
            {
                // The map sits 8 canvas units in from the safe area's corner; with a canvas scale
                // of 1.5 that is 12 pixels in, and a 200-unit map spans 300 pixels.
                float scale = HudResponsiveLayout.CanvasScale;
                Vector2 origin = Screen.safeArea.min + new Vector2(8f, 8f) * scale;
                return new Rect(origin.x, origin.y, Size * scale, Size * scale);
            }
        }

        protected override void Build()
        {
            map = MenuKit.Box("Minimap", Root, new Color(0.12f, 0.15f, 0.1f, 0.92f));
            frame = MenuKit.Box("CameraFrame", map.transform, new Color(1f, 1f, 1f, 0.18f));
            frame.raycastTarget = false;
            pingMark = MenuKit.Box("Ping", map.transform, MenuKit.WarningColor);
            pingMark.raycastTarget = false;
            pingMark.gameObject.SetActive(false);
            offline = MenuKit.Label("RadarOffline", map.transform, BodyFont, 11, MenuKit.WarningColor, TextAnchor.MiddleCenter);
            MenuKit.Fill(offline.rectTransform, 4f);
            offline.gameObject.SetActive(false);
        }

        protected override void Relayout()
        {
            MenuKit.Place(map.rectTransform, Vector2.zero, new Vector2(8f, 8f), new Vector2(Size, Size));
            DrawRoads();
        }

        private void DrawRoads()
        {
            // Before Build there is no map to parent bars to; Relayout draws them once the map
            // exists.
            if (map == null) return;
            int used = 0;
            if (roads != null)
                foreach (Vector2[] road in roads)
                    for (int i = 0; road != null && i + 1 < road.Length; i++)
                    {
                        // Each segment between two consecutive road points takes one bar, so a
                        // road of n points uses n - 1 bars; roads with fewer than two points add
                        // none.
                        if (roadSegments.Count <= used)
                        {
                            Image segment = MenuKit.Box("Road" + used, map.transform, RoadColor);
                            segment.raycastTarget = false;
                            // Moved to first child, so roads render beneath the camera frame, ping
                            // and blips.
                            segment.transform.SetSiblingIndex(0);
                            roadSegments.Add(segment);
                        }
                        // Road points use their y as world Z.
                        Vector2 a = WorldToMinimap(road[i].x, road[i].y, Size, mapWidth, mapHeight);
                        Vector2 b = WorldToMinimap(road[i + 1].x, road[i + 1].y, Size, mapWidth, mapHeight);
                        RectTransform rect = roadSegments[used].rectTransform;
                        // Place sets the pivot to the corner, so the pivot is reset to the centre
                        // afterwards; the bar then sits at the segment midpoint and rotates about
                        // it. Example: a (0, 0) to b (30, 40) gives centre (15, 20), length 50 and
                        // an angle of about 53.13 degrees.
                        MenuKit.Place(rect, Vector2.zero, (a + b) * 0.5f, new Vector2((b - a).magnitude, 2f));
                        rect.pivot = new Vector2(0.5f, 0.5f);
                        rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg);
                        MenuKit.SetActive(roadSegments[used], true);
                        used++;
                    }
            for (int i = used; i < roadSegments.Count; i++) MenuKit.SetActive(roadSegments[i], false);
        }

        protected override void Refresh()
        {
            HandlePointer();
            // The radar goes offline only when economy data is available and consumption exceeds
            // production, for example 120 used against 100 produced; the camera frame and ping are
            // still drawn while it is offline.
            bool radar = !(economy != null && economy.IsAvailable && economy.EnergyConsumed > economy.EnergyProduced);
            MenuKit.SetActive(offline, !radar);
            if (!radar) MenuKit.SetText(offline, LocaleAdapter.Get("radarOffline"));
            int shown = radar ? DrawBlips() : 0;
            for (int i = shown; i < blips.Count; i++) MenuKit.SetActive(blips[i], false);
            DrawFrame();
            bool pinging = Time.unscaledTime - pingAt < PingSeconds;
            MenuKit.SetActive(pingMark, pinging);
            if (pinging) MenuKit.Place(pingMark.rectTransform, new Vector2(0f, 0f), WorldToMinimap(ping.X, ping.Z, Size, mapWidth, mapHeight) - new Vector2(5f, 5f), new Vector2(10f, 10f));
        }

        private int DrawBlips()
        {
            ViewProjection current = Read(view);
            long owner = 0L;
            // Without a known local owner no entity counts as own, so every blip goes through the
            // fog check.
            bool knowOwner = host != null && host.TryGetLocalOwner(out owner);
            int used = 0;
            if (current == null || current.Entities == null) return 0;
            foreach (ViewEntityDto entity in current.Entities)
            {
                if (entity == null || !entity.IsAlive || !entity.Position.IsFinite) continue;
                bool own = knowOwner && entity.Owner == owner;
                // Others show only where the fog view reports the cell visible.
                if (!own && !CellVisible(current, entity.Position)) continue;
                if (blips.Count <= used)
                {
                    Image blip = MenuKit.Box("Blip" + used, map.transform, Color.white);
                    blip.raycastTarget = false;
                    blips.Add(blip);
                }
                Image b = blips[used++];
                // Buildings get 6-unit squares and everything else 3-unit squares, shifted by half
                // the side so the square is centred on the position.
                float side = entity.Kind == EntityKind.Building ? 6f : 3f;
                MenuKit.Place(b.rectTransform, Vector2.zero, WorldToMinimap(entity.Position.X, entity.Position.Z, Size, mapWidth, mapHeight) - new Vector2(side, side) * 0.5f, new Vector2(side, side));
                // Colour precedence: own first, then owner 0 as neutral, then the viewer's team as
                // allied, and anything else as enemy.
                b.color = own ? OwnColor : entity.Owner == 0L ? NeutralColor : entity.Team == current.ViewerTeam ? AllyColor : EnemyColor;
                MenuKit.SetActive(b, true);
            }
            return used;
        }

        /// <summary>Without a fog view or fog data every cell counts as visible.</summary>
        private bool CellVisible(ViewProjection current, WorldPosition position)
        {
            if (fog == null || current.Fog == null || current.Fog.RevealAll || current.Fog.GridWidth <= 0 || current.Fog.GridHeight <= 0) return true;
            // The position scales onto the fog grid; for example, x 384 on a 768-wide map with 64
            // columns is column 32.
            int x = (int)Math.Floor(position.X / mapWidth * current.Fog.GridWidth);
            int z = (int)Math.Floor(position.Z / mapHeight * current.Fog.GridHeight);
            FogCellState state;
            // A cell the fog view cannot report also counts as visible.
            return !fog.TryGetCellState(x, z, out state) || state == FogCellState.Visible;
        }

        /// <summary>The ground under the screen's corners, drawn as its bounding box on the map.</summary>
        private void DrawFrame()
        {
            bool any = false;
            Vector2 min = Vector2.zero, max = Vector2.zero;
            if (cameraView != null)
            {
                Vector2[] corners = { Vector2.zero, new Vector2(Screen.width, 0f), new Vector2(0f, Screen.height), new Vector2(Screen.width, Screen.height) };
                foreach (Vector2 corner in corners)
                {
                    WorldPosition ground;
                    // Corners that miss the ground, such as those above the horizon, are skipped;
                    // the box covers only the corners that hit the ground, and if none do the
                    // frame is hidden.
                    if (!cameraView.TryScreenToGround(corner, out ground) || !ground.IsFinite) continue;
                    Vector2 p = WorldToMinimap(ground.X, ground.Z, Size, mapWidth, mapHeight);
                    min = any ? new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y)) : p;
                    max = any ? new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y)) : p;
                    any = true;
                }
            }
            MenuKit.SetActive(frame, any);
            if (any) MenuKit.Place(frame.rectTransform, Vector2.zero, min, max - min);
        }

        private void HandlePointer()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            Vector2 pointer = mouse.position.ReadValue();
            WorldPosition world;
            bool inside = TryScreenToWorld(pointer, ScreenRect, mapWidth, mapHeight, out world);
            // Dragging is decided only on the frame the press begins: a press that starts off the
            // map never steers the camera, even if the pointer moves onto it.
            if (mouse.leftButton.wasPressedThisFrame) dragging = inside;
            if (!mouse.leftButton.isPressed) dragging = false;
            // A press that started on the map keeps steering the camera while it is held.
            if (dragging && inside) cameraAction?.Invoke(world);
            // The order fires once on the press frame; its boolean result is not used here.
            if (inside && mouse.rightButton.wasPressedThisFrame && orderAction != null) orderAction(world);
        }
    }
}
