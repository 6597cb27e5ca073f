using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Hosting;

namespace QuariRen.Bootstrap
{
    // The only place local-mode *content* authority lives. A normalized request plus
    // accepted content definitions produce the map, roster, host, AI and owner list.
    //
    // Map generation is deterministic and layout-sensitive, so a blueprint that fails
    // is not "repaired": the same normalized request retries a bounded number of
    // explicit seed offsets instead.
    public sealed class MatchRequest
    {
        /// <summary>
        /// Internal so that a request is only built by TryNormalize or WithSeed, which both keep
        /// the seed non-negative and the biome known.
        /// </summary>
        internal MatchRequest(MatchKind kind, string biome, int seed, string difficulty)
        {
            Kind = kind;
            Biome = biome;
            Seed = seed;
            Difficulty = difficulty;
        }

        public MatchKind Kind { get; }
        public string Biome { get; }
        public int Seed { get; }
        public string Difficulty { get; }

        // Optional staging choices carried forward on a retry request. Null ion storms
        // leaves the choice to the match options.
        public bool? IonStorms { get; internal set; }
        public Faction HumanFaction { get; internal set; }
        public Faction AiFaction { get; internal set; }

        // The same mode and biome with a different attempt seed (disconnect retry).
        public MatchRequest WithSeed(int seed)
        {
            // A negative seed is clamped to 0, so the retry request can still pass the same
            // non-negative seed rule that TryNormalize applies.
            return new MatchRequest(Kind, Biome, seed < 0 ? 0 : seed, Difficulty)
            {
                IonStorms = IonStorms,
                HumanFaction = HumanFaction,
                AiFaction = AiFaction
            };
        }
    }

    /// <summary>Creates the owned host for private local/training/self-play matches.</summary>
    public static class MatchFactory
    {
        // Deterministic per-side PvE owners.
        public const long HumanOwner = 1001;
        /// <summary>
        /// Fixed owner ids keep the roster, the host and the per-side views agreeing across runs
        /// without any allocation step.
        /// </summary>
        public const long AiOwner = 2001;

        // Explicit, reproducible reroll ladder: attempt i uses seed + i.
        public const int MaxGenerationAttempts = 4;

        public static bool IsDifficulty(string difficulty)
        {
            return string.Equals(difficulty, "easy", StringComparison.Ordinal)
                || string.Equals(difficulty, "normal", StringComparison.Ordinal)
                || string.Equals(difficulty, "hard", StringComparison.Ordinal);
        }

        // The modes this factory creates locally.
        public static bool IsLocalMode(MatchKind kind)
        {
            return kind == MatchKind.Blitz
                || kind == MatchKind.Training
                || kind == MatchKind.Normal
                || kind == MatchKind.Sandbox;
        }

        // Normalizes a request against accepted content before anything is generated.
        // Returns false for an unknown or non-local mode, a negative seed, an unknown
        // difficulty or biome, or missing biome content.
        public static bool TryNormalize(MatchKind kind, string biomeOrRandom, int seed, string difficulty, out MatchRequest request)
        {
            request = null;
            // Enum.IsDefined rejects an out-of-range cast value before the local-mode check reads
            // it.
            if (!Enum.IsDefined(typeof(MatchKind), kind) || !IsLocalMode(kind))
            {
                return false;
            }
            if (seed < 0)
            {
                return false;
            }

            // Training always plays on easy, whatever difficulty was asked for, so its request
            // never fails on difficulty.
            if (kind == MatchKind.Training)
            {
                difficulty = "easy";
            }
            if (!IsDifficulty(difficulty))
            {
                return false;
            }
            IReadOnlyList<string> biomes = BiomeDefinitions.List;
            if (biomes == null || biomes.Count == 0)
            {
                return false;
            }
            string biome = biomeOrRandom;
            if (string.IsNullOrEmpty(biome) || string.Equals(biome, "random", StringComparison.Ordinal))
            {
                // The uint casts keep the modulo non-negative. Seed 7 with 3 biomes picks index 1,
                // so the same seed always picks the same random biome.
                biome = biomes[(int)((uint)seed % (uint)biomes.Count)];
            }
            BiomeDefinition definition;
            // A named biome that is not listed, or the randomly picked one, must still resolve to
            // a definition here, or the request is rejected.
            if (!BiomeDefinitions.TryGet(biome, out definition))
            {
                return false;
            }

            request = new MatchRequest(kind, biome, seed, difficulty);
            return true;
        }

        public static RosterEntry[] Roster(
            Faction human = Faction.Vanguard,
            Faction ai = Faction.Vanguard)
        {
            return new[]
            {
                new RosterEntry(HumanOwner, 1, ActorNamespace.Human, true, human),
                new RosterEntry(AiOwner, 2, ActorNamespace.Ai, true, ai)
            };
        }

        // Creates the host with a bounded, reproducible reroll on any fault. On success
        // returns the started host and the accepted blueprint; on exhaustion returns null
        // and reports the last fault in `failure`.
        public static LocalMatchHost TryCreateHost(
            MatchRequest request,
            Func<HostAiContext, IHostAiDriver> aiFactory,
            out MapBlueprint blueprint,
            out string failure)
        {
            blueprint = null;
            failure = null;
            if (request == null)
            {
                failure = "request";
                return null;
            }

            for (int attempt = 0; attempt < MaxGenerationAttempts; attempt++)
            {
                // Attempts use seed, seed+1, seed+2 and seed+3. The uint cast wraps instead of
                // throwing when seed is near int.MaxValue, so seed 2147483647 at attempt 1 becomes
                // 2147483648.
                uint generationSeed = (uint)(request.Seed + attempt);
                MapBlueprint candidate;
                try
                {
                    candidate = MapGenerator.Generate(request.Biome, generationSeed);
                }
                catch (Exception e)
                {
                    failure = "generate:" + e.GetType().Name;
                    // A failed generation moves on to the next seed offset. The blueprint itself
                    // is never patched.
                    continue;
                }

                LocalMatchHost host;
                try
                {
                    LocalMatchOptions options = new LocalMatchOptions(
                        0.2,
                        8192,
                        default(double?),
                        request.Difficulty,
                        request.Seed,
                        default(long?),
                        aiFactory,
                        true,
                        true,
                        request.IonStorms);

                    host = LocalMatchHost.Create(
                        candidate,
                        Roster(request.HumanFaction, request.AiFaction),
                        request.Kind,
                        options);
                }
                catch (Exception e)
                {
                    failure = "create:" + e.GetType().Name;
                    continue;
                }

                if (!host.Start())
                {
                    // A host that was created but failed to start is retired before the next
                    // attempt, so at most one host stays live.
                    host.Retire();
                    failure = "start";
                    continue;
                }

                blueprint = candidate;
                // Success clears any fault recorded by earlier attempts.
                failure = null;
                return host;
            }
            // After all four attempts fail, failure holds only the last fault seen.
            return null;
        }
    }
}
