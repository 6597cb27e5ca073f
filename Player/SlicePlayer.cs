// The start: does Unity's part and no more. It builds the slice scene as the scene file would hold
// it, sets the [SerializeField] references by reflection as Unity's loader does, runs frames at a
// fixed 1/30 s on the engine stand-in, and turns text commands into device input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using QuariRen.Bootstrap;
using QuariRen.Core;
using QuariRen.Input;
using QuariRen.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace QuariRen.Player
{
    public sealed class SlicePlayer
    {
        /// <summary>
        /// Every frame advanced through Frames uses this fixed step, whatever the real time taken;
        /// Sleep also uses it to pace frames against the wall clock.
        /// </summary>
        public const float FrameSeconds = 1f / 30f;
        /// <summary>
        /// Keyboard and mouse are added in the constructor; touchscreen and gamepad stay null until
        /// the first touch or pad command adds them.
        /// </summary>
        readonly Keyboard keyboard;
        readonly Mouse mouse;
        Touchscreen touchscreen;
        Gamepad gamepad;

        /// <summary>
        /// Set only by BuildSliceScene; PrintWorld reads the bootstrap's current view from it.
        /// </summary>
        PlayableSliceBootstrap bootstrap;

        /// <summary>
        /// RtsCamera and EntityView are set only by the slice scene and stay null in the pilot
        /// scene.
        /// </summary>
        public RtsCamera RtsCamera { get; private set; }
        public SliceEntityView EntityView { get; private set; }
        /// <summary>
        /// Set by the quit command; Program's read loop checks it before each line and stops.
        /// </summary>
        public bool Quit { get; private set; }

        /// <summary>Builds the slice scene, or with scene "pilot" the pilot demo scene.</summary>
        public SlicePlayer(string dataPath, string scene = "slice")
        {
            // The Application and Screen values below are assigned before either scene is built,
            // so scripts that wake in the scene read a 1280x720 desktop screen at 96 dpi and this
            // data folder.
            EngineLoop.Install();
            Directory.CreateDirectory(dataPath);
            Application.persistentDataPath = dataPath;
            Application.platform = RuntimePlatform.LinuxPlayer;
            Application.isMobilePlatform = false;
            Application.isFocused = true;
            Screen.width = 1280;
            Screen.height = 720;
            Screen.dpi = 96f;
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse = InputSystem.AddDevice<Mouse>();
            // Any scene name other than "pilot" builds the slice scene.
            if (scene == "pilot") BuildPilotScene();
            else BuildSliceScene();
        }

        void BuildSliceScene()
        {
            // The scene's objects, inactive until their references are set.
            GameObject cameraObject = Inactive("Main Camera");
            // The RtsCamera's targetCamera is the Camera on the same object.
            Camera camera = cameraObject.AddComponent<Camera>();
            RtsCamera = cameraObject.AddComponent<RtsCamera>();
            Set(RtsCamera, "targetCamera", camera);
            GameObject mapObject = Inactive("Map");
            MapView mapView = mapObject.AddComponent<MapView>();
            GameObject entitiesObject = Inactive("Entities");
            EntityView = entitiesObject.AddComponent<SliceEntityView>();
            GameObject inputObject = Inactive("Input");
            DesktopActions desktop = inputObject.AddComponent<DesktopActions>();
            TouchActions touch = inputObject.AddComponent<TouchActions>();
            GameObject bootstrapObject = Inactive("Bootstrap");
            bootstrap = bootstrapObject.AddComponent<PlayableSliceBootstrap>();
            // The audio manager sits on the bootstrap object, so it is activated together with the
            // bootstrap.
            AudioManager audio = bootstrapObject.AddComponent<AudioManager>();
            // Each name must match a field of the bootstrap exactly; Set throws
            // MissingFieldException for a name it cannot find.
            Set(bootstrap, "mapView", mapView);
            Set(bootstrap, "entityView", EntityView);
            Set(bootstrap, "rtsCamera", RtsCamera);
            Set(bootstrap, "desktop", desktop);
            Set(bootstrap, "touch", touch);
            Set(bootstrap, "audioManager", audio);

            // In a scene every object is active when scripts wake, so Camera.main answers any Awake:
            // the camera first, then the bootstrap (-100), then the rest.
            foreach (GameObject o in new[] { cameraObject, bootstrapObject, mapObject, entitiesObject, inputObject })
                o.SetActive(true);
        }

        /// <summary>
        /// The pilot demo scene: a camera over the probe's ground, the tank, minigunner and barracks
        /// instances its fields name (no art: empty objects), and the probe object.
        /// </summary>
        void BuildPilotScene()
        {
            GameObject cameraObject = Inactive("Main Camera");
            cameraObject.AddComponent<Camera>();
            // The camera stands 80 units up and looks toward a ground point 70 units further along
            // Z.
            cameraObject.transform.position = new Vector3(195f, 80f, 120f);
            cameraObject.transform.LookAt(new Vector3(195f, 0f, 190f));
            // The tank gets no position and stays where a new GameObject starts.
            GameObject tank = Inactive("MediumTank");
            GameObject soldier = Inactive("Minigunner");
            soldier.transform.position = new Vector3(172f, 0f, 176f);
            GameObject barracks = Inactive("Barracks");
            barracks.transform.position = new Vector3(210f, 0f, 195f);
            GameObject probeObject = Inactive("PilotProbe");
            PilotProbe probe = probeObject.AddComponent<PilotProbe>();
            Set(probe, "mediumTankInstance", tank);
            Set(probe, "minigunnerInstance", soldier);
            Set(probe, "barracksInstance", barracks);
            Set(probe, "targetCamera", cameraObject.GetComponent<Camera>());
            // The camera is activated first so it exists when the probe wakes, matching the order
            // used for the slice scene.
            foreach (GameObject o in new[] { cameraObject, tank, soldier, barracks, probeObject })
                o.SetActive(true);
        }

        /// <summary>
        /// Created inactive so that components added afterwards can have their fields set before
        /// the object is activated.
        /// </summary>
        static GameObject Inactive(string name)
        {
            var o = new GameObject(name);
            o.SetActive(false);
            return o;
        }

        static void Set(object target, string field, object value)
        {
            // GetType returns the runtime type, and GetField with these flags finds public and
            // non-public instance fields declared on that type, but not private fields declared
            // only on a base class.
            FieldInfo info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (info == null) throw new MissingFieldException(target.GetType().Name, field);
            info.SetValue(target, value);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame runs InputSystem.Update before the engine step, so scripts in that
                // step read the device state the command set before calling Frames.
                InputSystem.Update();
                EngineLoop.Frame(FrameSeconds);
            }
        }

        /// <summary>Runs one command line; what it prints goes to output.</summary>
        public void Run(string line, TextWriter output)
        {
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops the empty
            // pieces left by repeated spaces; blank lines and lines starting with # do nothing.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#", StringComparison.Ordinal)) return;
            // A missing argument raises IndexOutOfRangeException, a bad number FormatException and
            // an unknown key or pad button ArgumentException; Program's loop catches all three and
            // prints them as bad commands.
            switch (a[0])
            {
                // A count of zero or less runs no frame.
                case "frames": Frames(Int(a, 1)); break;
                case "key": Tap(Key(a[1])); break;
                // Unlike key, down and up change only one edge, so a key stays held over any
                // frames run before the matching up.
                case "down": Key(a[1]).SetPressed(true); Frames(1); break;
                case "up": Key(a[1]).SetPressed(false); Frames(1); break;
                case "mouse": mouse.MoveTo(Point(a, 1)); Frames(1); break;
                case "click": Click(mouse.leftButton, Point(a, 1)); break;
                case "rclick": Click(mouse.rightButton, Point(a, 1)); break;
                case "drag": Drag(Point(a, 1), Point(a, 3)); break;
                // Only vertical scroll is set; the horizontal part is zero.
                case "scroll": mouse.scroll.SetValue(new Vector2(0f, Float(a, 1))); Frames(1); break;
                case "touch": Touch(a); break;
                case "pad": Pad(a); break;
                // Everything after the word button is the label, so labels may contain spaces; one
                // frame then runs so the click's effects can take hold.
                case "button": output.WriteLine(PressButton(Rest(line, "button")) ? "pressed" : "no such button"); Frames(1); break;
                // The text is what follows the first occurrence of the index in the line: for
                // "field 2 hello world" it is "hello world". No frame runs when no field matches.
                case "field": output.WriteLine(Type(Int(a, 1), Rest(line, a[1])) ? "typed" : "no such field"); break;
                case "sleep": Sleep(Int(a, 1)); break;
                case "screen": PrintScreen(output); break;
                case "world": PrintWorld(output); break;
                case "quit": Quit = true; EngineLoop.SendApplicationQuit(); break;
                default: output.WriteLine("unknown command: " + a[0]); break;
            }
        }

        // The line after its first occurrence of word.
        static string Rest(string line, string word) => line.Substring(line.IndexOf(word, StringComparison.Ordinal) + word.Length).Trim();
        /// <summary>
        /// Numbers are parsed with the invariant culture, so "1.5" reads the same under any locale.
        /// </summary>
        static int Int(string[] a, int i) => int.Parse(a[i], CultureInfo.InvariantCulture);
        static float Float(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads two consecutive arguments as X and Y; drag uses indices 1 and 3 for its two
        /// points.
        /// </summary>
        static Vector2 Point(string[] a, int i) => new Vector2(Float(a, i), Float(a, i + 1));

        KeyControl Key(string name)
        {
            // The first letter is lowered and "Key" appended, so "Space" looks up spaceKey and
            // "leftShift" looks up leftShiftKey; IgnoreCase also accepts other casings.
            string property = char.ToLowerInvariant(name[0]) + name.Substring(1) + "Key";
            PropertyInfo info = typeof(Keyboard).GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (info == null) throw new ArgumentException("no key " + name);
            return (KeyControl)info.GetValue(keyboard);
        }

        // Pressed for one frame, released the next.
        void Tap(ButtonControl button)
        {
            button.SetPressed(true);
            Frames(1);
            button.SetPressed(false);
            Frames(1);
        }

        /// <summary>
        /// The pointer moves and a frame runs before the press, so the button goes down at the new
        /// position; one click takes three frames.
        /// </summary>
        void Click(ButtonControl button, Vector2 at)
        {
            mouse.MoveTo(at);
            Frames(1);
            Tap(button);
        }

        /// <summary>
        /// Presses at the start, moves in 8 equal steps and releases at the end, eleven frames in
        /// all: from (0,0) to (80,0) the pointer passes 10, 20, up to 80.
        /// </summary>
        void Drag(Vector2 from, Vector2 to)
        {
            mouse.MoveTo(from);
            Frames(1);
            mouse.leftButton.SetPressed(true);
            Frames(1);
            for (int step = 1; step <= 8; step++)
            {
                mouse.MoveTo(Vector2.Lerp(from, to, step / 8f));
                Frames(1);
            }
            mouse.leftButton.SetPressed(false);
            Frames(1);
        }

        // Frames at the Player's 1/30 s, paced on the wall clock, for ms milliseconds of it.
        void Sleep(int ms)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (int n = 1; clock.ElapsedMilliseconds < ms; n++)
            {
                Frames(1);
                // Frame n is due at n times 33.3 ms, capped at ms. For ms 100, frames run at about
                // 33, 67 and 100 ms before the loop ends. When frames run slower than that, wait
                // is negative and no sleep happens, so fewer frames run; ms of zero or less runs
                // none.
                double wait = Math.Min(n * FrameSeconds * 1000.0, ms) - clock.Elapsed.TotalMilliseconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
            }
        }

        /// <summary>Types text into the n-th active InputField (hierarchy order, from 1), a key at a time.</summary>
        public bool Type(int n, string text)
        {
            foreach (InputField field in Live<InputField>())
            {
                // Only active, interactable fields count, and --n counts them down: n = 2 skips
                // the first such field and types into the second, while n of 1 or less takes the
                // first.
                if (!field.isActiveAndEnabled || !field.interactable || --n > 0) continue;
                field.text = "";
                // The text grows one character at a time, as typing would, after being cleared;
                // one frame then runs.
                foreach (char c in text) field.text += c;
                Frames(1);
                return true;
            }
            return false;
        }

        // touch down|move|up ID X Y: one finger; the first touch command adds the touchscreen.
        void Touch(string[] a)
        {
            touchscreen ??= InputSystem.AddDevice<Touchscreen>();
            int id = Int(a, 2);
            // The line "touch down 0 X Y" has five parts; without X and Y the touch keeps its last
            // position.
            Vector2 at = a.Length > 4 ? Point(a, 3) : touchscreen.touches[id].position.ReadValue();
            // Any phase word other than down or up means a move.
            UnityEngine.InputSystem.TouchPhase phase = a[1] == "down" ? UnityEngine.InputSystem.TouchPhase.Began
                : a[1] == "up" ? UnityEngine.InputSystem.TouchPhase.Ended : UnityEngine.InputSystem.TouchPhase.Moved;
            // The device touch id is the finger index plus one; finger 0 also drives primaryTouch.
            touchscreen.touches[id].Set(id + 1, at, phase);
            if (id == 0) touchscreen.primaryTouch.Set(id + 1, at, phase);
            Frames(1);
            // After the frame that sees Ended, the touch is set to None and one more frame runs,
            // so Ended lasts exactly one frame.
            if (phase == UnityEngine.InputSystem.TouchPhase.Ended)
            {
                touchscreen.touches[id].Set(id + 1, at, UnityEngine.InputSystem.TouchPhase.None);
                if (id == 0) touchscreen.primaryTouch.Set(id + 1, at, UnityEngine.InputSystem.TouchPhase.None);
                Frames(1);
            }
        }

        // pad BUTTON (press and release) | pad down|up BUTTON | pad stick left|right X Y | pad dpad X Y;
        // the first pad command adds the gamepad.
        void Pad(string[] a)
        {
            gamepad ??= InputSystem.AddDevice<Gamepad>();
            switch (a[1])
            {
                // Any side word other than "right" sets the left stick.
                case "stick": (a[2] == "right" ? gamepad.rightStick : gamepad.leftStick).SetValue(Point(a, 3)); Frames(1); break;
                case "dpad": gamepad.dpad.SetValue(Point(a, 2)); Frames(1); break;
                case "down": PadButton(a[2]).SetPressed(true); Frames(1); break;
                case "up": PadButton(a[2]).SetPressed(false); Frames(1); break;
                // Any other word is taken as a button name, which is pressed for one frame and
                // released the next.
                default: Tap(PadButton(a[1])); break;
            }
        }

        ButtonControl PadButton(string name)
        {
            // Names are Gamepad property names in any case, such as buttonSouth or leftShoulder;
            // properties that are not buttons, such as the sticks, are refused with
            // ArgumentException.
            PropertyInfo info = typeof(Gamepad).GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (info == null || !typeof(ButtonControl).IsAssignableFrom(info.PropertyType)) throw new ArgumentException("no pad button " + name);
            return (ButtonControl)info.GetValue(gamepad);
        }

        static IEnumerable<T> Live<T>() where T : Component
        {
            // Roots come in instance-id order, and each root's subtree is walked once, so no
            // component is yielded twice. Components on inactive objects are skipped, but disabled
            // components are not, which is why callers also check isActiveAndEnabled.
            foreach (GameObject root in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.InstanceID))
                if (root.transform.parent == null)
                    foreach (T c in root.GetComponentsInChildren<T>(false))
                        yield return c;
        }

        static string Label(Button button)
        {
            // The first active Text under the button is its label; without one, the object's name
            // is used.
            Text text = button.GetComponentInChildren<Text>(false);
            return text != null ? text.text : button.gameObject.name;
        }

        static int SortingOrder(Component c)
        {
            // Uses the nearest Canvas found walking up from the component, itself included; with
            // no canvas the order is 0.
            for (Transform t = c.transform; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() is Canvas canvas) return canvas.sortingOrder;
            return 0;
        }

        /// <summary>
        /// Clicks the active uGUI button (else the IMGUI button) whose label contains text: an exact
        /// label before a partial one, then the button of the window on top.
        /// </summary>
        public bool PressButton(string text)
        {
            Button best = null;
            int bestRank = int.MinValue;
            foreach (Button button in Live<Button>())
            {
                if (!button.isActiveAndEnabled || !button.interactable) continue;
                string label = Label(button);
                // Labels match when they contain the text anywhere, ignoring case.
                if (label.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // An exact label adds 1 << 20 (1048576), so it outranks any partial label whose
                // canvas sorting order is lower than that. Among equal ranks the first button in
                // hierarchy order wins, because the comparison is strict.
                int rank = (string.Equals(label.Trim(), text, StringComparison.OrdinalIgnoreCase) ? 1 << 20 : 0) + SortingOrder(button);
                if (rank > bestRank) { best = button; bestRank = rank; }
            }
            // With no matching uGUI button, the IMGUI buttons recorded by the engine loop are
            // tried.
            if (best == null) return EngineLoop.ClickGuiButton(text);
            // The click handlers are invoked directly, without pointer events or a raycast.
            best.onClick.Invoke();
            return true;
        }

        /// <summary>Every active text (button labels in brackets) in hierarchy order, then the IMGUI labels.</summary>
        public void PrintScreen(TextWriter output)
        {
            foreach (Text text in Live<Text>())
            {
                if (!text.isActiveAndEnabled || string.IsNullOrWhiteSpace(text.text)) continue;
                // Text on a Button's own object or its direct child counts as a button label;
                // IMGUI buttons print in parentheses below instead.
                bool label = text.GetComponent<Button>() != null || (text.transform.parent != null && text.transform.parent.GetComponent<Button>() != null);
                output.WriteLine(label ? "[" + text.text + "]" : text.text);
            }
            foreach (GuiRecord record in EngineLoop.GuiRecords)
                if (!string.IsNullOrWhiteSpace(record.Text))
                    output.WriteLine(record.Kind == "button" ? "(" + record.Text + ")" : record.Text);
        }

        /// <summary>
        /// Screen coordinates are truncated to whole pixels.
        /// </summary>
        string At(WorldPosition position) => RtsCamera.TryWorldToScreen(position, out Vector2 screen)
            ? ((int)screen.x).ToString(CultureInfo.InvariantCulture) + " " + ((int)screen.y).ToString(CultureInfo.InvariantCulture)
            : "off-screen";

        /// <summary>
        /// Rounds to the nearest whole percent: 0.456 prints as 46%.
        /// </summary>
        static string Percent(double fraction) => ((int)Math.Round(fraction * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Each entity the entity view shows, with its screen position; then the map features of the
        /// current view: garrison structures, bridges, control points and crates.
        /// </summary>
        public void PrintWorld(TextWriter output)
        {
            // Null in the pilot scene, so world prints nothing there.
            if (EntityView == null) return;
            foreach (IVisibleEntityView e in EntityView.GetVisibleEntities())
                output.WriteLine(e.Kind + " " + e.DefinitionId + " owner " + e.Owner.ToString(CultureInfo.InvariantCulture)
                    + " team " + e.Team.ToString(CultureInfo.InvariantCulture) + " at " + At(e.Position));
            // The view the scene's map features are drawn from (the bootstrap's CurrentView).
            var view = (ViewProjection)typeof(PlayableSliceBootstrap).GetMethod("CurrentView", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bootstrap, null);
            // Without a current view only the entities are printed.
            if (view == null) return;
            foreach (GarrisonStructureSnapshot g in view.Garrisons)
                output.WriteLine("Garrison " + g.Index.ToString(CultureInfo.InvariantCulture) + " " + g.Role + " " + g.State + " hp " + ((int)g.HitPoints).ToString(CultureInfo.InvariantCulture)
                    + " occupants " + g.Occupants.Count.ToString(CultureInfo.InvariantCulture) + "/" + g.Slots.ToString(CultureInfo.InvariantCulture)
                    + " team " + g.OccupantTeam.ToString(CultureInfo.InvariantCulture) + " at " + At(g.Center));
            // Bridges and control points that are absent from the view print nothing.
            foreach (BridgeSnapshot b in view.Bridges ?? Array.Empty<BridgeSnapshot>())
                output.WriteLine("Bridge " + b.Index.ToString(CultureInfo.InvariantCulture) + (b.Destroyed ? " destroyed" : " health " + Percent(b.HealthFraction)) + " at " + At(b.Center));
            foreach (ControlPointSnapshot c in view.ControlPoints ?? Array.Empty<ControlPointSnapshot>())
                output.WriteLine("ControlPoint " + c.Index.ToString(CultureInfo.InvariantCulture) + " " + c.Kind + " team " + c.OwnerTeam.ToString(CultureInfo.InvariantCulture)
                    + " progress " + Percent(c.Progress) + (c.Contested ? " contested" : "") + " at " + At(c.Center));
            foreach (ViewCrateDto crate in view.Crates)
                output.WriteLine("Crate " + crate.Kind + " at " + At(crate.Position));
        }
    }
}
