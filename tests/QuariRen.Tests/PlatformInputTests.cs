/*
 * Tests three client pieces against real collaborators: the local save store over temporary
 * folders, the identity adapter's check made before a request, and desktop and touch input bound
 * to a started local match. The store tests load, change, flush and reload, then compare
 * serialized records. They also cover a damaged file, a newer schema and the browser barrier. The
 * input tests build a World that starts a host and binds DesktopActions and TouchActions to its
 * ingress and a flat camera. They feed frames, then advance the host and drain its accepted
 * commands to see what the match actually took.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QuariRen.Core;
using QuariRen.Hosting;
using QuariRen.Input;
using QuariRen.Platform;
using UnityEngine;
using Xunit;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace QuariRen.Tests
{
    /// <summary>The local save store over a real folder.</summary>
    public class LocalStoreTests
    {
        /// <summary>
        /// Each call makes a fresh, uniquely named temporary folder, so no two stores in a test
        /// share a save file unless the same folder is passed on purpose.
        /// </summary>
        static string Folder() => Directory.CreateTempSubdirectory("quariren-store-").FullName;
        /// <summary>
        /// Load runs before the store is returned, so every test sees a store whose Status already
        /// reflects what was on disk; a null barrier is passed through as given.
        /// </summary>
        static LocalStore Loaded(string folder, ILocalPersistenceBarrier barrier = null)
        {
            var store = new LocalStore(new FileSystemLocalStorage(folder), barrier);
            store.Load();
            return store;
        }

        [Fact]
        public void WhatOneStoreFlushesANewStoreLoads()
        {
            string folder = Folder();
            LocalStore store = Loaded(folder);
            Assert.Equal(LocalStoreState.Ready, store.Status.State);
            // The store takes the settings and reports true; after reload, the locale and the
            // third value (250, read back as MusicVolume) show that settings reach the file.
            Assert.True(store.TryApplySettings(new LocalSettings("ro", 500, 250, 1000, 0, 750)));
            long xp = 0;
            var result = new LocalMatchResult("local:m1", MatchKind.Normal, "hard", LocalAwardOutcome.Win, true, true, 90.0, 20000L);
            // The award is added to xp through the ref argument; this hard win is expected to
            // yield three times WinXp, which is enough for Level 2 after reload.
            Assert.Equal(LocalAwardStatus.Awarded, store.TryApplyMatchResult(result, ref xp));
            Assert.Equal(LocalProgress.WinXp * 3, xp);
            Assert.True(store.TryMarkTrainingCompleted());
            Assert.True(store.Flush());

            LocalStore next = Loaded(folder);
            Assert.Equal(LocalStoreState.Ready, next.Status.State);
            // Comparing the serialized bytes checks that the whole record survives the round trip,
            // not only the fields asserted below.
            Assert.Equal(LocalProgress.Serialize(store.Record), LocalProgress.Serialize(next.Record));
            Assert.Equal("ro", next.Record.Settings.Locale);
            Assert.Equal(250, next.Record.Settings.MusicVolume);
            Assert.Equal(2, next.Record.Level);
            Assert.True(next.Record.TrainingCompleted);
            // Only the save file remains in the folder after Flush, so nothing temporary is left
            // beside it.
            Assert.Equal(new[] { FileSystemLocalStorage.FileName }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void DamagedOrForeignFileIsKeptAndNothingIsWrittenThatMayNotBe()
        {
            // Corrupt (our own format, damaged): the bytes are set aside and play starts afresh.
            string folder = Folder(), file = Path.Combine(folder, FileSystemLocalStorage.FileName);
            // Dropping the last five bytes of a valid new record gives a file in the store's own
            // format that no longer parses.
            byte[] good = LocalProgress.Serialize(LocalProgress.NewRecord());
            byte[] cut = good.Take(good.Length - 5).ToArray();
            File.WriteAllBytes(file, cut);
            LocalStore store = Loaded(folder);
            Assert.Equal(LocalStoreState.Ready, store.Status.State);
            Assert.Equal("corrupt", store.Status.Reason);
            // Revision 0 shows that a fresh record replaced the unreadable one.
            Assert.Equal(0, store.Record.Revision);
            // Exactly one *.corrupt file exists, and it holds the damaged bytes unchanged.
            Assert.Equal(cut, File.ReadAllBytes(Directory.GetFiles(folder, "*.corrupt").Single()));
            Assert.True(store.Flush());
            // The flushed fresh record matches NewRecord's bytes, so the damaged save is
            // overwritten only after it has been set aside.
            Assert.Equal(good, File.ReadAllBytes(file));

            // Incompatible (another version): not a broken save, so it stays as it is and the
            // session is Temporary.
            byte[] newer = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(good).Replace("\"schemaVersion\":1", "\"schemaVersion\":2"));
            // This is a valid save with its schemaVersion raised from 1 to 2 by text replacement.
            File.WriteAllBytes(file, newer);
            store = Loaded(folder);
            Assert.Equal(LocalStoreState.Temporary, store.Status.State);
            Assert.Equal("incompatible", store.Status.Reason);
            // Changes are still accepted in memory, but Flush returns false and the newer file
            // keeps its exact bytes.
            Assert.True(store.TryMarkTrainingCompleted());
            Assert.False(store.Flush());
            Assert.Equal(newer, File.ReadAllBytes(file));

            // The browser barrier never reports durable storage: a Temporary session that writes nothing.
            string browser = Folder();
            // An empty folder with the browser barrier shows that the Temporary state comes from
            // the barrier and not from the file contents.
            store = Loaded(browser, new BrowserPersistence());
            Assert.Equal(LocalStoreState.Temporary, store.Status.State);
            Assert.False(store.Flush());
            Assert.Empty(Directory.GetFiles(browser));
        }
    }

    /// <summary>The identity client's own checks, made before anything is sent.</summary>
    public class IdentityTests
    {
        [Fact]
        public void ANameTheRoomRepliesRefuseIsRefusedAtSignIn()
        {
            // PartyCoordinator refuses a room whose player names hold more than letters, digits and '_'.
            using var identity = new IdentityAdapter(new Uri("http://127.0.0.1:9/"), allowDevelopmentLoopback: true);
            // The returned task is already complete and false, so the name was refused before any
            // network wait.
            Task<bool> register = identity.RegisterAsync("a-b", "secret1");
            Assert.True(register.IsCompleted);
            Assert.False(register.Result);
            // SafeError carries the message to show the player.
            Assert.Equal("Username must be between 3 and 24 characters.", identity.SafeError);
        }
    }

    /// <summary>
    /// Desktop and touch input bound to a real local match (Hosting's host and ingress), as the
    /// bootstrap binds them; the entity provider and camera are test-side: world X/Z is screen x/y.
    /// </summary>
    public class InputTests
    {
        /// <summary>
        /// Wraps one EntityState. Owner 1001 is team 1, 2001 is team 2, and any other owner is team
        /// 0. Every entity gets selection radius 2 and counts as alive while it has hit points
        /// above zero.
        /// </summary>
        sealed class View : IVisibleEntityView
        {
            readonly EntityState e;
            public View(EntityState e) { this.e = e; }
            public EntityKey Key => e.Key;
            public long Owner => e.Owner;
            public int Team => e.Owner == 1001 ? 1 : e.Owner == 2001 ? 2 : 0;
            public EntityKind Kind => e.Key.Kind;
            public WorldPosition Position => e.Position;
            public double SelectionRadius => 2;
            public bool IsAlive => e.HitPoints > 0;
            public string DefinitionId => e.DefinitionId;
        }
        sealed class Views : IVisibleEntityProvider
        {
            public LocalMatchHost Host;
            /// <summary>
            /// Views are rebuilt from the host's diagnostic entity list on every call, so input
            /// always sees the current match state.
            /// </summary>
            public IEnumerable<IVisibleEntityView> GetVisibleEntities() => Host.GetEntitiesForDiagnostics().Select(e => new View(e));
        }
        /// <summary>
        /// Screen x,y maps to world X,Z with Y at 0, both ways, and never fails. Pan and zoom only
        /// accumulate so tests can read totals; rotation and target are ignored.
        /// </summary>
        sealed class FlatCamera : IRtsCamera
        {
            public Vector2 Pan; public float Zoom;
            public bool TryScreenToGround(Vector2 p, out WorldPosition w) { w = new WorldPosition(p.x, 0, p.y); return true; }
            public bool TryWorldToScreen(WorldPosition w, out Vector2 p) { p = new Vector2((float)w.X, (float)w.Z); return true; }
            public void ApplyPan(Vector2 d, float dt) { Pan += d; }
            public void ApplyRotation(float yaw) { }
            public void ApplyZoom(float z) { Zoom += z; }
            public void SetTarget(Vector3 t) { }
        }

        /// <summary>
        /// One started match with both input components bound to it, plus the fixed points the
        /// tests tap and click.
        /// </summary>
        sealed class World
        {
            public readonly LocalMatchHost Host;
            public readonly FlatCamera Camera = new();
            public readonly DesktopActions Desktop;
            public readonly TouchActions Touch;
            public readonly Vector2 Harvester, Ground = new(300, 500);
            public readonly EntityKey HarvesterKey;
            public readonly List<DesktopIntent> Intents = new();
            public bool BuildMode;

            public World()
            {
                // Seed 7 for both the map and the match keeps the starting harvester at a
                // repeatable position.
                Host = LocalMatchHost.Create(MapGenerator.Generate("temperate", 7u), QuariRen.Bootstrap.MatchFactory.Roster(), MatchKind.Normal, new LocalMatchOptions(seed: 7));
                Assert.True(Host.Start());
                var go = new GameObject("Input");
                Desktop = go.AddComponent<DesktopActions>();
                Touch = go.AddComponent<TouchActions>();
                var views = new Views { Host = Host };
                LocalCommandIngress ingress = Host.Ingress;
                Desktop.Bind(ingress.Actor, ingress, ingress.MatchUid, ingress.Epoch, views, Camera);
                // Touch gets Desktop as its last argument, and the tests read touch selections
                // from Desktop.Selection.
                Touch.Bind(ingress.Actor, ingress.MatchUid, ingress.Epoch, views, Camera, Desktop);
                Desktop.IntentRaised += Intents.Add;
                // The delegate reads the BuildMode field at call time, so setting the field later
                // changes how the next frame is handled.
                Desktop.BuildModeActive = () => BuildMode;
                // Single also asserts that player 1001 starts with exactly one unit; its screen
                // point equals its world X,Z under FlatCamera.
                EntityState harvester = Host.GetEntitiesForDiagnostics().Single(e => e.Owner == 1001 && e.Key.Kind == EntityKind.Unit);
                HarvesterKey = harvester.Key;
                Harvester = new Vector2((float)harvester.Position.X, (float)harvester.Position.Z);
            }

            /// <summary>
            /// All given contacts go in one touch frame with a 0.02 s step.
            /// </summary>
            public void Fingers(params TouchContact[] contacts) => Touch.ProcessContacts(contacts, true, 0.02f);
            /// <summary>
            /// The mouse is put over Ground, empty ground, so the order keys never act on a hovered
            /// unit.
            /// </summary>
            public void Keys(InputFrame frame) { frame.MousePosition = Ground; Desktop.ProcessInputFrame(frame, 0.02f); }
            public List<HostAcceptedCommand> Accepted()
            {
                // Advancing 0.1 s lets queued commands be accepted; the loop then drains every
                // accepted command.
                Host.Advance(0.1);
                var list = new List<HostAcceptedCommand>();
                while (Host.TryPollAcceptedCommand(out var c)) list.Add(c);
                return list;
            }
        }

        static TouchContact C(int id, Vector2 p, TouchPhase phase) => new(id, p, phase);

        [Fact]
        public void TouchTellsATapADragAndAPinchApart()
        {
            var w = new World();
            // Two taps on the ground a second apart, with no finger down between them, are no
            // double tap: nothing is selected.
            void Tap(Vector2 at) { foreach (TouchPhase phase in new[] { TouchPhase.Began, TouchPhase.Ended }) w.Touch.ProcessHybridFrame(new InputFrame(), new[] { C(9, at, phase) }, true, 0.02f); }
            // Each Tap sends finger 9 Began then Ended as two hybrid frames.
            Tap(w.Ground);
            // Fifty empty frames of 0.02 s make a one-second gap between the taps.
            for (int i = 0; i < 50; i++) w.Touch.ProcessHybridFrame(new InputFrame(), Array.Empty<TouchContact>(), true, 0.02f);
            Tap(w.Ground);
            Assert.Empty(w.Desktop.Selection.SelectedUnits);

            // A tap on an own unit selects it and moves no camera.
            w.Fingers(C(1, w.Harvester, TouchPhase.Began));
            // Ending 2 px from the start is still a tap, not a drag.
            w.Fingers(C(1, w.Harvester + new Vector2(2, 0), TouchPhase.Ended));
            Assert.Equal(new[] { w.HarvesterKey }, w.Desktop.Selection.SelectedUnits);
            Assert.Equal(Vector2.zero, w.Camera.Pan);

            // A drag past the threshold pans (the map follows the finger) and its release orders nothing.
            w.Fingers(C(2, w.Ground, TouchPhase.Began));
            w.Fingers(C(2, w.Ground + new Vector2(100, 0), TouchPhase.Moved));
            Assert.Equal(TouchGesture.Pan, w.Touch.ActiveGesture);
            w.Fingers(C(2, w.Ground + new Vector2(100, 0), TouchPhase.Ended));
            // The finger moved +100 in x and the pan went negative, so the map follows the finger.
            Assert.True(w.Camera.Pan.x < 0);
            Assert.Empty(w.Accepted());

            // A tap on the ground with a unit selected is a move order there.
            w.Fingers(C(3, w.Ground, TouchPhase.Began));
            w.Fingers(C(3, w.Ground, TouchPhase.Ended));
            HostAcceptedCommand move = Assert.Single(w.Accepted());
            Assert.Equal(CommandKind.Move, move.Kind);
            // Under FlatCamera the move target's X equals Ground's screen x.
            Assert.Equal(w.Ground.x, move.Payload.Position.X, 3);

            // Two fingers spreading zoom in, and nothing is selected or ordered.
            w.Fingers(C(4, new Vector2(400, 400), TouchPhase.Began), C(5, new Vector2(440, 400), TouchPhase.Began));
            // The fingers go from 40 px apart to 80 px apart, a growth of 40.
            w.Fingers(C(4, new Vector2(380, 400), TouchPhase.Moved), C(5, new Vector2(460, 400), TouchPhase.Moved));
            Assert.Equal(TouchGesture.Pinch, w.Touch.ActiveGesture);
            // Zoom is the spread growth, 40, times PinchSensitivity.
            Assert.Equal(40 * TouchActions.PinchSensitivity, w.Camera.Zoom, 3);
            Assert.Empty(w.Accepted());
            // The earlier selection is still held after the pinch.
            Assert.Equal(new[] { w.HarvesterKey }, w.Desktop.Selection.SelectedUnits);
        }

        [Fact]
        public void OrderKeysBecomeTheIntentsAndCommandsTheMatchAccepts()
        {
            var w = new World();
            // With nothing selected the order keys send nothing.
            w.Keys(new InputFrame { KeyX = true });
            Assert.Empty(w.Accepted());

            // Left down then up on the harvester selects it, so the following keys have a unit to
            // order.
            w.Desktop.ProcessInputFrame(new InputFrame { MousePosition = w.Harvester, LeftDown = true }, 0.02f);
            w.Desktop.ProcessInputFrame(new InputFrame { MousePosition = w.Harvester, LeftUp = true }, 0.02f);
            // One order key a frame, X before C; Z cycles the stance Hold, Standground, Aggressive.
            w.Keys(new InputFrame { KeyX = true, KeyC = true });
            w.Keys(new InputFrame { KeyC = true });
            for (int i = 0; i < 3; i++) w.Keys(new InputFrame { KeyZ = true });
            // B raises ToggleBuildMode and ends the frame's keys; in build mode order keys wait,
            // while the scoreboard keys still work.
            w.Keys(new InputFrame { KeyB = true, KeyX = true });
            // The B frame's X produced nothing, because B ends that frame's keys.
            w.BuildMode = true;
            // In build mode X is held back, but Tab still raises ScoreboardShow.
            w.Keys(new InputFrame { KeyX = true, KeyTabDown = true });

            List<HostAcceptedCommand> accepted = w.Accepted();
            // Exactly five commands were accepted: the build-mode and scoreboard keys send nothing
            // to the match.
            Assert.Equal(new[] { CommandKind.Stop, CommandKind.Scatter, CommandKind.SetStance, CommandKind.SetStance, CommandKind.SetStance },
                accepted.Select(c => c.Kind));
            Assert.Equal(new[] { UnitStance.Hold, UnitStance.Standground, UnitStance.Aggressive }, accepted.Skip(2).Select(c => c.Payload.Stance));
            // Intents include ToggleBuildMode and ScoreboardShow, which stay on the client.
            Assert.Equal(new[] { DesktopIntentKind.Stop, DesktopIntentKind.Scatter, DesktopIntentKind.SetStance, DesktopIntentKind.SetStance,
                DesktopIntentKind.SetStance, DesktopIntentKind.ToggleBuildMode, DesktopIntentKind.ScoreboardShow }, w.Intents.Select(i => i.Kind));
        }
    }
}
