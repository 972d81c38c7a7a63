/*
 * Checks island making in two halves. Generation tests start IslandGenerator, poll its status from
 * the test thread and inspect the tile map it returns. Builder tests construct PlayState on the
 * game's thread, from a six-by-four hand-written map, from that map saved to a file, or with no
 * file at all. Describe reduces a state's island entities to sorted "Type x y" strings, so states
 * can be compared without depending on creation order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CydeBex.Game.Entities;
using CydeBex.Game.Entities.Statics;
using CydeBex.Game.World;
using CydeBex.Generator;
using Phantom.Core;
using PhantomGrammar.GrammarCore;
using Xunit;

namespace CydeBex.Tests
{
    /// <summary>
    /// The island: the shipped generation system run by IslandGenerator, and IslandBuilder turning tile maps into entities.
    /// </summary>
    [Collection("Game")]
    public class IslandTests
    {
        /// <summary>
        /// The map is TILEMAP, the width and height in tiles, then 24 labels (6 × 4) row by row
        /// from the top.
        /// </summary>
        private const string SmallMap = "TILEMAP 6 4 sea sea sea sea sea sea"
            + " sea spawn sheep tree target1 sea"
            + " sea hunter clone rock target0 water"
            + " sea sea sea sea sea sea";

        private readonly GameFixture fixture;

        public IslandTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Generation runs apart from the test thread: BuildPlace must set the status to Generating
        /// at once. The status is then polled every 20 ms for up to 60 s of wall-clock time, and
        /// must end as Done.
        /// </summary>
        private static Expression Generate()
        {
            IslandGenerator.Instance.BuildPlace();
            Assert.Equal(GeneratorStatus.Generating, IslandGenerator.Instance.Status);
            DateTime end = DateTime.Now.AddSeconds(60);
            while (IslandGenerator.Instance.Status == GeneratorStatus.Generating && DateTime.Now < end)
                Thread.Sleep(20);
            Assert.Equal(GeneratorStatus.Done, IslandGenerator.Instance.Status);
            return IslandGenerator.Instance.Map;
        }

        /// <summary>
        /// The island's entities (not the dogs PlayState adds) as "Type x y", x and y in tiles.
        /// </summary>
        private static List<string> Describe(PlayState state)
        {
            Type[] kinds = { typeof(Water), typeof(Grass), typeof(Tree), typeof(Rock), typeof(Sheep), typeof(TargetArea), typeof(CloneZone) };
            // Positions are truncated to tile indices. For example, a tile centre at 140 px gives
            // 140 / 56 = 2.5, which becomes column 2.
            return state.Entities.Components.OfType<Entity>().Where(e => kinds.Contains(e.GetType()))
                .Select(e => e.GetType().Name + " " + (int)(e.Position.X / 56) + " " + (int)(e.Position.Y / 56))
                .OrderBy(s => s).ToList();
        }

        [Fact]
        public void TheShippedSystemGeneratesANewIslandHoldingEveryTileTheBuilderReads()
        {
            Expression first = Generate();
            Assert.Equal(ExpressionType.TileMap, first.Type);
            // The map must hold exactly one symbol per tile.
            Assert.Equal(first.Width * first.Height, first.Symbols.Count);
            HashSet<string> tiles = new HashSet<string>(first.Symbols.Select(s => s.Label));
            foreach (string tile in new[] { "sea", "grass", "water", "tree", "rock", "sheep", "spawn", "hunter", "clone", "target0", "target1", "target2", "target3", "target4" })
                Assert.Contains(tile, tiles);

            Expression second = Generate();
            // Two generations in a row must give different maps.
            Assert.NotEqual(first.ToString(), second.ToString());
        }

        [Fact]
        public void AHandWrittenMapBuildsIntoItsEntitiesAndSpawnPoints()
        {
            // ActiveIndex starts at 2 here, so the later check that it equals 0 shows that
            // building the map resets it.
            TargetArea.ActiveIndex = 2;
            PlayState state = fixture.Do(() => new PlayState(new Expression(null, SmallMap)));

            Assert.Equal(6 * 56, state.Entities.Properties.GetFloat("Width", 0));
            Assert.Equal(4 * 56, state.Entities.Properties.GetFloat("Height", 0));
            List<string> entities = Describe(state);
            // The 16 border tiles are 15 sea and 1 water, and each becomes a Water entity. Each of
            // the 8 inner tiles gets a Grass beneath whatever else it holds.
            Assert.Equal(16, entities.Count(e => e.StartsWith("Water ")));
            Assert.Equal(8, entities.Count(e => e.StartsWith("Grass ")));
            // Spawn and hunter tiles give spawn points rather than entities. Tile(1, 1) is (84,
            // 84) px.
            Assert.Equal(new[] { "CloneZone 2 2", "Rock 3 2", "Sheep 2 1", "TargetArea 4 1", "TargetArea 4 2", "Tree 3 1" },
                entities.Where(e => !e.StartsWith("Water ") && !e.StartsWith("Grass ")));
            Assert.Equal(new[] { GameFixture.Tile(1, 1) }, state.Entities.SpawnPoints);
            Assert.Equal(new[] { GameFixture.Tile(1, 2) }, state.Entities.HunterSpawnPoints);

            // target0 is visited first.
            Assert.Equal(0, TargetArea.ActiveIndex);
            // One update selects the current target, which must be target0 at tile (4, 2), or
            // (252, 140) px.
            fixture.Do(() => state.Update(0.02f));
            Assert.Equal(GameFixture.Tile(4, 2), TargetArea.CurrentTargetArea.Position);
        }

        [Fact]
        public void LoadMapOnASavedMapGivesTheSameEntities()
        {
            // A unique temporary file name keeps runs apart, and finally removes the file even
            // when an assert fails.
            string file = Path.Combine(Path.GetTempPath(), "island-test-" + Guid.NewGuid() + ".map");
            try
            {
                Expression map = new Expression(null, SmallMap);
                map.SaveFile(file);
                PlayState built = fixture.Do(() => new PlayState(map));
                PlayState loaded = fixture.Do(() => new PlayState(file));

                Assert.Equal(Describe(built), Describe(loaded));
                Assert.Equal(built.Entities.SpawnPoints, loaded.Entities.SpawnPoints);
                Assert.Equal(built.Entities.HunterSpawnPoints, loaded.Entities.HunterSpawnPoints);
            }
            finally
            {
                File.Delete(file);
            }

            // Without a file (a generation that failed) the shipped island is loaded.
            PlayState shipped = fixture.Do(() => new PlayState((string)null));
            Assert.NotEmpty(shipped.Entities.SpawnPoints);
            Assert.NotEmpty(shipped.Entities.Sheep);
        }
    }
}
