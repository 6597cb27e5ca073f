/*
 * These tests drive the menu panels the way a player would: they set input fields, press buttons
 * found by caption through UiTests.Click, and run a frame where a result appears after the click.
 * Callbacks passed to each panel's Bind record what the panel asked for, and the assertions check
 * those records. The lobby test checks the match kind, biome, difficulty and seed given to the
 * start callback. The settings tests cover clamped volume steps and a locale kept in a LocalStore
 * in a fresh temporary directory. The sign-in and party tests check that invalid input is refused
 * with a message, and CountingHttp shows that a rejected invite code is never sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Networking;
using QuariRen.Platform;
using QuariRen.Presentation;
using QuariRen.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static QuariRen.Tests.UiTests;

namespace QuariRen.Tests
{
    /// <summary>
    /// The UI part's menus as a player drives them: buttons pressed by their captions, frames run
    /// by the Unity stand-in's EngineLoop.
    /// </summary>
    public class UiMenuTests
    {
        /// <summary>
        /// Only active Text components are searched (the false argument), and a substring match is
        /// enough.
        /// </summary>
        static bool Shows(Component panel, string text)
        {
            return panel.GetComponentsInChildren<Text>(false).Any(t => t.text.Contains(text));
        }

        [Fact]
        public void LobbyStartsTheChosenKindMapAndDifficultyWithAFreshSeedAndKeepsTheFactions()
        {
            LobbyPanel lobby = Panel<LobbyPanel>();
            var starts = new List<(MatchKind kind, string biome, int seed, string difficulty)>();
            // Every start request is recorded, so starts[n] is the n-th match the lobby launched.
            lobby.Bind((k, b, s, d) => starts.Add((k, b, s, d)), null, null);
            lobby.ShowLobby();

            Click(lobby, "Battle AI");
            // The one MAP click moves the biome from "random" to List[0], and the one difficulty
            // click moves it from normal to hard. Both choices carry over into the Sandbox start
            // that follows.
            Click(lobby, "MAP:");
            Click(lobby, "AI DIFFICULTY:");
            Click(lobby, "Sandbox");
            Click(lobby, "Open Sandbox");
            // The map choices cycle through "random" plus every biome, which is Count + 1 entries.
            // Starting from List[0], Count clicks wrap back to "random", which the Blitz start
            // must show.
            for (int i = 0; i < BiomeDefinitions.List.Count; i++) Click(lobby, "MAP:");
            Click(lobby, "Blitz");
            Click(lobby, "Start Blitz");

            Assert.Equal((MatchKind.Normal, "random", "normal"), (starts[0].kind, starts[0].biome, starts[0].difficulty));
            Assert.Equal((MatchKind.Sandbox, BiomeDefinitions.List[0], "hard"), (starts[1].kind, starts[1].biome, starts[1].difficulty));
            Assert.Equal((MatchKind.Blitz, "random"), (starts[2].kind, starts[2].biome));
            // Every start gets a seed of at least 1.
            Assert.All(starts, s => Assert.True(s.seed >= 1));

            Faction human = lobby.HumanFaction;
            // The faction button is captioned with the current faction's name, and pressing it
            // switches to the opposite faction.
            Click(lobby, FactionCatalog.FactionName(human));
            Assert.Equal(FactionIds.Opposite(human), lobby.HumanFaction);
            // The AI faction depends only on the seed: the same seed gives the same faction, and
            // seeds 1 and 2 give different ones.
            Assert.Equal(lobby.ResolveAiFaction(12345), lobby.ResolveAiFaction(12345));
            Assert.NotEqual(lobby.ResolveAiFaction(1), lobby.ResolveAiFaction(2));
        }

        [Fact]
        public void SettingsVolumeButtonsStepByATenthWithinZeroToOne()
        {
            SettingsPanel settings = Panel<SettingsPanel>();
            // Starting values sit near the limits. Master goes 0.95 to 1.05, clamped to 1, then
            // stays at 1. Music goes 0.05 to -0.05, clamped to 0. Voice goes 0.5 to 0.6.
            var volumes = new Dictionary<AudioGroup, float> { [AudioGroup.Master] = 0.95f, [AudioGroup.Music] = 0.05f, [AudioGroup.Voice] = 0.5f };
            settings.Bind(() => "en", _ => { }, g => volumes[g], (g, v) => volumes[g] = v);
            settings.SetOpen(true);

            Click(settings, "Master +");
            Click(settings, "Master +");
            Click(settings, "Music -");
            Click(settings, "Voice +");

            Assert.Equal(1f, volumes[AudioGroup.Master]);
            Assert.Equal(0f, volumes[AudioGroup.Music]);
            // Voice is compared to three decimal places because adding 0.1 in float does not give
            // exactly 0.6.
            Assert.Equal(0.6f, volumes[AudioGroup.Voice], 3);
        }

        [Fact]
        public void TheStoredLocaleOpensTheUiInItAndAChosenLocaleIsStored()
        {
            // A new temporary directory means the store loads an empty record, so the only locale
            // in it is the one this test sets.
            var store = new LocalStore(new FileSystemLocalStorage(Directory.CreateTempSubdirectory("quariren-locale-").FullName), null);
            store.Load();
            var settings = new QuariRen.Bootstrap.SettingsBridge(store, null);
            try
            {
                settings.SetLocale("ro", 0);
                Assert.Equal("ro", store.Record.Settings.Locale);
                // The runtime locale is forced to En first, so only ApplyStoredToRuntime can move
                // it to Ro.
                LocaleAdapter.CurrentLocale = UiLocale.En;
                settings.ApplyStoredToRuntime();
                Assert.Equal(UiLocale.Ro, LocaleAdapter.CurrentLocale);
                Assert.Equal("ro", settings.GetLocale());
            }
            finally { LocaleAdapter.CurrentLocale = UiLocale.En; }
        }

        [Fact]
        public void ARefusedSignInShowsItsReasonAndKeepsTheForm()
        {
            SignInPanel panel = Panel<SignInPanel>();
            panel.Bind(new IdentityAdapter(new Uri("http://127.0.0.1:9/"), allowDevelopmentLoopback: true));
            panel.Show();
            InputField[] fields = panel.GetComponentsInChildren<InputField>(false);
            // "ab" has two characters, one short of the minimum named in the expected message.
            fields[0].text = "ab";
            fields[1].text = "secret1";

            Click(panel, "Log in");
            // One frame lets the refusal reach the panel's text before the assertions read it.
            EngineLoop.Frame(1f / 30f);

            Assert.True(Shows(panel, "Username must be between 3 and 24 characters."));
            Assert.True(panel.IsOpen);
            Assert.Equal(("ab", "secret1"), (fields[0].text, fields[1].text));
        }

        /// <summary>
        /// A fake client that counts SendAsync calls and answers each one with 503 and an empty
        /// body. Its generation, authentication and owner are fixed.
        /// </summary>
        sealed class CountingHttp : IMatchHttpClient
        {
            public int Sent;
            public long Generation => 1;
            public bool IsAuthenticated => true;
            public long OwnOwner => 7;

            public Task<MatchHttpResponse> SendAsync(string relativePath, string method, string json, CancellationToken cancellation)
            {
                Sent++;
                return Task.FromResult(new MatchHttpResponse(503, string.Empty, MatchHttpFailure.None));
            }
        }

        [Fact]
        public void AnInviteCodeIsCheckedBeforeItIsSent()
        {
            PartyPanel panel = Panel<PartyPanel>();
            var http = new CountingHttp();
            panel.Bind(new PartyCoordinator(http));
            panel.Show();
            InputField code = panel.GetComponentInChildren<InputField>(false);

            code.text = "not a code!";
            Click(panel, "Join");
            EngineLoop.Frame(1f / 30f);
            // The invalid code is refused before any request, so nothing is sent and the panel
            // shows the validation message.
            Assert.Equal(0, http.Sent);
            Assert.True(Shows(panel, "That invite code or setting is not valid."));

            // A code padded with spaces on both sides is still accepted and sent on the click
            // itself, without a frame being run.
            code.text = " " + new string('a', 43) + " ";
            Click(panel, "Join");
            Assert.Equal(1, http.Sent);
        }
    }
}
