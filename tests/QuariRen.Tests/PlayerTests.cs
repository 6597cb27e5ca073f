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
        static string Run(SlicePlayer player, string commands)
        {
            var output = new StringWriter();
            foreach (string line in commands.Split('\n')) player.Run(line, output);
            return output.ToString();
        }

        static double Credits(string screen) => double.Parse(Regex.Match(screen, @"Credits: (\d+)").Groups[1].Value);

        [Fact]
        public void SkirmishStartsFromTheLobbyAndTheHarvesterEarns()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            try
            {
                var player = new SlicePlayer(Path.Combine(Path.GetTempPath(), "quariren-player-test-" + Guid.NewGuid().ToString("N")));
                player.Frames(1);
                string lobby = Run(player, "screen");
                Assert.Contains("[VS AI]", lobby);
                Assert.DoesNotContain("Credits:", lobby);

                string started = Run(player, "button VS AI\nbutton Battle AI\nframes 2\nscreen");
                Assert.Contains("pressed", started);
                double credits = Credits(started);

                string world = Run(player, "frames 300\nworld");
                Assert.Contains("Building ConstructionYard owner 1001", world);
                Assert.Contains("Unit Harvester owner 1001", world);

                string screen = started;
                for (int i = 0; i < 20 && Credits(screen) == credits; i++) screen = Run(player, "frames 150\nscreen");
                Assert.True(Credits(screen) > credits);
            }
            finally
            {
                UnityEngine.EngineLoop.Reset();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
