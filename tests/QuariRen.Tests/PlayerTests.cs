/*
 * Drives SlicePlayer with text commands and reads the screen and world listings it prints. Play
 * gives each test a fresh data folder and runs one frame, then resets the engine loop and restores
 * the synchronization context. Helpers pull credits and "at x y" positions from the output. The
 * tests start a skirmish and wait for credits to rise, and possess an APC to see the camera follow
 * it.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using QuariRen.Player;
using Xunit;

namespace QuariRen.Tests
{
    public class PlayerTests
    {
        /// <summary>
        /// Each newline-separated line runs against one shared writer, so the result holds the
        /// output of all of them in order.
        /// </summary>
        static string Run(SlicePlayer player, string commands)
        {
            var output = new StringWriter();
            foreach (string line in commands.Split('\n')) player.Run(line, output);
            return output.ToString();
        }

        /// <summary>
        /// This takes the first "Credits: digits" number; double.Parse throws when the screen has
        /// none.
        /// </summary>
        static double Credits(string screen) => double.Parse(Regex.Match(screen, @"Credits: (\d+)").Groups[1].Value);

        // A fresh Player scene over its own data folder, taken down after the body.
        static void Play(Action<SlicePlayer> body)
        {
            // Saved so the finally block can put back whatever context was current before the
            // player was made.
            SynchronizationContext previous = SynchronizationContext.Current;
            try
            {
                var player = new SlicePlayer(Path.Combine(Path.GetTempPath(), "quariren-player-test-" + Guid.NewGuid().ToString("N")));
                player.Frames(1);
                body(player);
            }
            finally
            {
                // Runs whether the body passes or fails, so the next test starts from a reset
                // engine loop.
                UnityEngine.EngineLoop.Reset();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // The screen position `world` gives the first line that starts with what.
        static (double x, double y) At(string world, string what)
        {
            // Coordinates must be integers, possibly negative.
            Match m = Regex.Match(world, Regex.Escape(what) + @" .* at (-?\d+) (-?\d+)");
            Assert.True(m.Success, what + " not in view");
            return (double.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value));
        }

        static double Moved((double x, double y) a, (double x, double y) b) => Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

        [Fact]
        public void SkirmishStartsFromTheLobbyAndTheHarvesterEarns()
        {
            Play(player =>
            {
                string lobby = Run(player, "screen");
                Assert.Contains("[VS AI]", lobby);
                Assert.DoesNotContain("Credits:", lobby);

                // Credits are read at match start and serve as the baseline for the earning check.
                string started = Run(player, "button VS AI\nbutton Battle AI\nframes 2\nscreen");
                Assert.Contains("pressed", started);
                double credits = Credits(started);

                string world = Run(player, "frames 300\nworld");
                Assert.Contains("Building ConstructionYard owner 1001", world);
                Assert.Contains("Unit Harvester owner 1001", world);

                string screen = started;
                // The loop polls up to 20 times, 150 frames each, and stops as soon as the credits
                // change.
                for (int i = 0; i < 20 && Credits(screen) == credits; i++) screen = Run(player, "frames 150\nscreen");
                Assert.True(Credits(screen) > credits);
            });
        }

        [Fact]
        public void PossessedApcDrivesWithTheCameraBehindIt()
        {
            Play(player =>
            {
                string world = Run(player, "button Sandbox\nbutton Open Sandbox\nframes 10\nbutton Own units\nframes 30\nworld");
                var apc = At(world, "Unit APC");

                // Once the camera has come to rest behind the unit, W drives it.
                string still = Run(player, $"click {apc.x} {apc.y}\nkey I\nframes 40\nworld");
                string driving = Run(player, "down W\nframes 60\nworld");
                string driven = Run(player, "frames 60\nworld\nup W");

                // The camera follows the unit: it stays where it was on screen while the base slides away.
                Assert.True(Moved(At(driving, "Unit APC"), At(driven, "Unit APC")) < 20);
                Assert.True(Moved(At(still, "Building ConstructionYard"), At(driven, "Building ConstructionYard")) > 50);
            });
        }
    }
}
