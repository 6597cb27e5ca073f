// The start: does Unity's part and no more. It builds the slice scene as the scene file would hold
// it, sets the [SerializeField] references by reflection as Unity's loader does, runs frames at a
// fixed 1/30 s on the engine stand-in, and turns text commands into device input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using QuariRen.Bootstrap;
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
        public const float FrameSeconds = 1f / 30f;
        readonly Keyboard keyboard;
        readonly Mouse mouse;
        Touchscreen touchscreen;
        Gamepad gamepad;

        public RtsCamera RtsCamera { get; }
        public SliceEntityView EntityView { get; }
        public bool Quit { get; private set; }

        public SlicePlayer(string dataPath)
        {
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

            // The scene's objects, inactive until their references are set.
            GameObject cameraObject = Inactive("Main Camera");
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
            PlayableSliceBootstrap bootstrap = bootstrapObject.AddComponent<PlayableSliceBootstrap>();
            AudioManager audio = bootstrapObject.AddComponent<AudioManager>();
            Set(bootstrap, "mapView", mapView);
            Set(bootstrap, "entityView", EntityView);
            Set(bootstrap, "rtsCamera", RtsCamera);
            Set(bootstrap, "desktop", desktop);
            Set(bootstrap, "touch", touch);
            Set(bootstrap, "audioManager", audio);

            // Awake in script execution order: the bootstrap (-100) first, then the rest.
            foreach (GameObject o in new[] { bootstrapObject, cameraObject, mapObject, entitiesObject, inputObject })
                o.SetActive(true);
        }

        static GameObject Inactive(string name)
        {
            var o = new GameObject(name);
            o.SetActive(false);
            return o;
        }

        static void Set(object target, string field, object value)
        {
            FieldInfo info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (info == null) throw new MissingFieldException(target.GetType().Name, field);
            info.SetValue(target, value);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                InputSystem.Update();
                EngineLoop.Frame(FrameSeconds);
            }
        }

        /// <summary>Runs one command line; what it prints goes to output.</summary>
        public void Run(string line, TextWriter output)
        {
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#", StringComparison.Ordinal)) return;
            switch (a[0])
            {
                case "frames": Frames(Int(a, 1)); break;
                case "key": Tap(Key(a[1])); break;
                case "down": Key(a[1]).SetPressed(true); Frames(1); break;
                case "up": Key(a[1]).SetPressed(false); Frames(1); break;
                case "mouse": mouse.MoveTo(Point(a, 1)); Frames(1); break;
                case "click": Click(mouse.leftButton, Point(a, 1)); break;
                case "rclick": Click(mouse.rightButton, Point(a, 1)); break;
                case "drag": Drag(Point(a, 1), Point(a, 3)); break;
                case "scroll": mouse.scroll.SetValue(new Vector2(0f, Float(a, 1))); Frames(1); break;
                case "touch": Touch(a); break;
                case "pad": Pad(a); break;
                case "button": output.WriteLine(PressButton(line.Substring(line.IndexOf("button", StringComparison.Ordinal) + 6).Trim()) ? "pressed" : "no such button"); Frames(1); break;
                case "screen": PrintScreen(output); break;
                case "world": PrintWorld(output); break;
                case "quit": Quit = true; EngineLoop.SendApplicationQuit(); break;
                default: output.WriteLine("unknown command: " + a[0]); break;
            }
        }

        static int Int(string[] a, int i) => int.Parse(a[i], CultureInfo.InvariantCulture);
        static float Float(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        static Vector2 Point(string[] a, int i) => new Vector2(Float(a, i), Float(a, i + 1));

        KeyControl Key(string name)
        {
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

        void Click(ButtonControl button, Vector2 at)
        {
            mouse.MoveTo(at);
            Frames(1);
            Tap(button);
        }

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

        // touch down|move|up ID X Y: one finger; the first touch command adds the touchscreen.
        void Touch(string[] a)
        {
            touchscreen ??= InputSystem.AddDevice<Touchscreen>();
            int id = Int(a, 2);
            Vector2 at = a.Length > 4 ? Point(a, 3) : touchscreen.touches[id].position.ReadValue();
            UnityEngine.InputSystem.TouchPhase phase = a[1] == "down" ? UnityEngine.InputSystem.TouchPhase.Began
                : a[1] == "up" ? UnityEngine.InputSystem.TouchPhase.Ended : UnityEngine.InputSystem.TouchPhase.Moved;
            touchscreen.touches[id].Set(id + 1, at, phase);
            if (id == 0) touchscreen.primaryTouch.Set(id + 1, at, phase);
            Frames(1);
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
                case "stick": (a[2] == "right" ? gamepad.rightStick : gamepad.leftStick).SetValue(Point(a, 3)); Frames(1); break;
                case "dpad": gamepad.dpad.SetValue(Point(a, 2)); Frames(1); break;
                case "down": PadButton(a[2]).SetPressed(true); Frames(1); break;
                case "up": PadButton(a[2]).SetPressed(false); Frames(1); break;
                default: Tap(PadButton(a[1])); break;
            }
        }

        ButtonControl PadButton(string name)
        {
            PropertyInfo info = typeof(Gamepad).GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (info == null || !typeof(ButtonControl).IsAssignableFrom(info.PropertyType)) throw new ArgumentException("no pad button " + name);
            return (ButtonControl)info.GetValue(gamepad);
        }

        static IEnumerable<T> Live<T>() where T : Component
        {
            foreach (GameObject root in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.InstanceID))
                if (root.transform.parent == null)
                    foreach (T c in root.GetComponentsInChildren<T>(false))
                        yield return c;
        }

        static string Label(Button button)
        {
            Text text = button.GetComponentInChildren<Text>(false);
            return text != null ? text.text : button.gameObject.name;
        }

        /// <summary>Clicks the active uGUI button (else the IMGUI button) whose label contains text.</summary>
        public bool PressButton(string text)
        {
            foreach (Button button in Live<Button>())
            {
                if (!button.isActiveAndEnabled || !button.interactable) continue;
                if (Label(button).IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                button.onClick.Invoke();
                return true;
            }
            return EngineLoop.ClickGuiButton(text);
        }

        /// <summary>Every active text (button labels in brackets) in hierarchy order, then the IMGUI labels.</summary>
        public void PrintScreen(TextWriter output)
        {
            foreach (Text text in Live<Text>())
            {
                if (!text.isActiveAndEnabled || string.IsNullOrWhiteSpace(text.text)) continue;
                bool label = text.GetComponent<Button>() != null || (text.transform.parent != null && text.transform.parent.GetComponent<Button>() != null);
                output.WriteLine(label ? "[" + text.text + "]" : text.text);
            }
            foreach (GuiRecord record in EngineLoop.GuiRecords)
                if (!string.IsNullOrWhiteSpace(record.Text))
                    output.WriteLine(record.Kind == "button" ? "(" + record.Text + ")" : record.Text);
        }

        /// <summary>Each entity the entity view shows, with its screen position.</summary>
        public void PrintWorld(TextWriter output)
        {
            foreach (IVisibleEntityView e in EntityView.GetVisibleEntities())
            {
                string at = RtsCamera.TryWorldToScreen(e.Position, out Vector2 screen)
                    ? ((int)screen.x).ToString(CultureInfo.InvariantCulture) + " " + ((int)screen.y).ToString(CultureInfo.InvariantCulture)
                    : "off-screen";
                output.WriteLine(e.Kind + " " + e.DefinitionId + " owner " + e.Owner.ToString(CultureInfo.InvariantCulture)
                    + " team " + e.Team.ToString(CultureInfo.InvariantCulture) + " at " + at);
            }
        }
    }
}
