/*
 * These tests check that the map view and the entity view create, replace and drop scene objects
 * as stamped input arrives. Each test resets the EngineLoop, adds a view component to a new
 * GameObject and binds it to a MatchStamp. It then steps frames with Frames before asserting, so
 * that teardown and submitted projections have taken effect. The map tests use the temperate biome
 * with seed 7. The entity test feeds a real MatchAuthority through TeamVisibility and
 * ViewProjection, and Stamp(1) against Stamp(2) stands for a current generation against an older
 * or newer one.
 */
using System.Collections.Generic;
using System.Linq;
using QuariRen.Core;
using QuariRen.Presentation;
using UnityEngine;
using Xunit;

namespace QuariRen.Tests
{
    /// <summary>
    /// The map view and the entity view as the Bootstrap drives them, over Core's generated map
    /// and a real match state, in the Unity stand-in's scene (frames run by its EngineLoop).
    /// </summary>
    public class PresentationTests
    {
        /// <summary>
        /// Owner ids for the two roster entries. The entity test gives both owners units but
        /// projects only for the Human's slot.
        /// </summary>
        const long Human = 1001, Enemy = 2001;

        /// <summary>
        /// Stamps from this helper differ only by generation. A refused TryCreate fails the test
        /// here instead of returning a default stamp that would fail later and less clearly.
        /// </summary>
        static MatchStamp Stamp(long generation)
        {
            Assert.True(MatchStamp.TryCreate("0123456789abcdef0123456789abcdef", 1, generation, out MatchStamp stamp));
            return stamp;
        }

        static void Frames(int count)
        {
            // Each call to EngineLoop.Frame advances 1/30 s. Tests step at least one frame before
            // checking objects that a rebind or a removal should have destroyed.
            for (int i = 0; i < count; i++) EngineLoop.Frame(1f / 30f);
        }

        [Fact]
        public void BindOverAGeneratedMapBuildsGroundRoadsAndLandmarksAndARebindReplacesThem()
        {
            EngineLoop.Reset();
            // A fixed biome and seed give the same blueprint in every run, so the roads and
            // landmarks the assertions expect are always present.
            MapBlueprint map = MapGenerator.Generate("temperate", 7u);
            MapView view = new GameObject("Map").AddComponent<MapView>();

            // Bind puts everything it builds under one child named "[MapView]", which the lookups
            // below rely on.
            view.Bind(Stamp(1), map, BiomeView.CreateStyle("temperate"));

            Transform root = view.transform.Find("[MapView]");
            Assert.True(root.Find("Ground").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            Assert.NotEmpty(view.Roads);
            // Every road needs at least two points, the fewest that form a segment.
            Assert.All(view.Roads, road => Assert.True(road.Length >= 2));
            // Landmarks are the obstacles whose names TryParseLandmark accepts. An obstacle's
            // index is also its feature holder's index, and each holder must hang directly under
            // the root.
            var landmarkPieces = Enumerable.Range(0, map.Obstacles.Count)
                .Where(i => MapFeatureLayout.TryParseLandmark(map.Obstacles[i].Name, out _, out _, out _, out _, out _)).ToList();
            Assert.NotEmpty(landmarkPieces);
            Assert.All(landmarkPieces, i => Assert.Equal(root, view.GetFeatureHolder(i).transform.parent));
            // Matches needs both the stamp and the blueprint hash to agree.
            Assert.True(view.Matches(Stamp(1), map.BlueprintHash));

            // A rebind (new generation) tears the old view down before it builds the new one.
            view.Bind(Stamp(2), map, BiomeView.CreateStyle("temperate"));
            // After one frame the old root Transform compares equal to null. Exactly one
            // "[MapView]" child remains, so the rebuilt root replaced the old one rather than
            // being added beside it.
            Frames(1);
            Assert.True(root == null);
            Assert.Single(Enumerable.Range(0, view.transform.childCount), i => view.transform.GetChild(i).name == "[MapView]");
            Assert.False(view.Matches(Stamp(1), map.BlueprintHash));
        }

        [Fact]
        public void ResourceCellsKeepASlotWhileListedAndOtherStampsAreIgnored()
        {
            EngineLoop.Reset();
            MapBlueprint map = MapGenerator.Generate("temperate", 7u);
            MapView view = new GameObject("Map").AddComponent<MapView>();
            view.Bind(Stamp(1), map, BiomeView.CreateStyle("temperate"));
            // Snapshots of the first three resource fields, carrying their current and maximum
            // amounts.
            var cells = map.ResourceFields.Take(3).Select(f => new ResourceCellSnapshot(f.CellX, f.CellZ, f.Amount, f.MaxAmount)).ToList();

            view.UpdateResources(Stamp(1), cells.AsReadOnly());
            Frames(1);
            Assert.Equal(3, view.VisibleResourceCellCount);
            // The first listed cell gets the chunk object with index 0 under the root.
            Assert.NotNull(view.transform.Find("[MapView]/CrystalChunk_0"));
            // An update under another generation is ignored, so the count stays at 3.
            view.UpdateResources(Stamp(2), cells.Take(1).ToList().AsReadOnly());
            Assert.Equal(3, view.VisibleResourceCellCount);
            // Under the bound stamp a shorter list drops the unlisted cells (3 to 1), and listing
            // all three again restores them.
            view.UpdateResources(Stamp(1), cells.Take(1).ToList().AsReadOnly());
            Assert.Equal(1, view.VisibleResourceCellCount);
            view.UpdateResources(Stamp(1), cells.AsReadOnly());
            Assert.Equal(3, view.VisibleResourceCellCount);
        }

        [Fact]
        public void EntityViewShowsTheViewsUnitsAndBuildingsAndDropsThoseThatLeaveIt()
        {
            EngineLoop.Reset();
            var roster = new[] { new RosterEntry(Human, 1, ActorNamespace.Human), new RosterEntry(Enemy, 2, ActorNamespace.Ai) };
            // TeamVisibility below is built with the same 400, 400, 4 arguments as the authority.
            var authority = new MatchAuthority(new Clock { NowSeconds = 1.0 }, roster, MatchKind.Normal, "content", "rules", 400, 400, 4);
            Assert.True(authority.Start());
            Assert.True(authority.TryAddEntity(EntityKind.Unit, "Minigunner", Human, new WorldPosition(100, 0, 100), 50, 50, 0, out EntityKey soldier));
            Assert.True(authority.TryAddEntity(EntityKind.Unit, "MediumTank", Human, new WorldPosition(110, 0, 100), 400, 400, 0, out EntityKey tank));
            Assert.True(authority.TryAddEntity(EntityKind.Building, "PowerPlant", Human, new WorldPosition(120, 0, 120), 400, 400, 0, out EntityKey plant));
            // This Enemy unit stands at (390, 0, 390), far from the Human's pieces near
            // (100..120), and the projection for slot 1 must leave it out.
            Assert.True(authority.TryAddEntity(EntityKind.Unit, "Minigunner", Enemy, new WorldPosition(390, 0, 390), 50, 50, 0, out EntityKey unseen));
            var visibility = new TeamVisibility(400, 400, 4);
            SliceEntityView view = new GameObject("Entities").AddComponent<SliceEntityView>();
            // The view is bound to the authority's own stamp so that projections built from its
            // state are accepted.
            view.Bind(authority.State.Stamp);

            // Visibility is recomputed before each projection so the projection sees the current
            // entities. Three frames then turn the submission into visuals.
            visibility.Update(authority.State);
            view.Submit(ViewProjection.Create(authority.State, visibility, 1, 1.0));
            Frames(3);

            foreach (EntityKey key in new[] { soldier, tank, plant })
                Assert.True(view.TryGetVisualRoot(key, out _), key.ToString());
            Assert.False(view.TryGetVisualRoot(unseen, out _));
            Assert.Equal(new HashSet<EntityKey> { soldier, tank, plant }, view.GetVisibleEntities().Select(e => e.Key).ToHashSet());

            // The tank's root is kept so the test can check that the object itself was destroyed,
            // not only that it was removed from the view's lookup.
            view.TryGetVisualRoot(tank, out GameObject tankRoot);
            Assert.True(authority.RemoveEntity(tank));
            visibility.Update(authority.State);
            // The second projection carries a later time (2.0) than the first (1.0).
            view.Submit(ViewProjection.Create(authority.State, visibility, 1, 2.0));
            Frames(3);

            Assert.False(view.TryGetVisualRoot(tank, out _));
            Assert.True(tankRoot == null);
            Assert.True(view.TryGetVisualRoot(soldier, out _) && view.TryGetVisualRoot(plant, out _));
        }
    }
}
