/*
 * Converts a tile-map expression into play-state entities. LoadMap opens a map file, or the island
 * file beside the executable when none is given, and passes the map to Build. Build sizes the
 * entity layer to the map, resets TargetArea.ActiveIndex to 0, and walks the tiles row by row.
 * Each tile becomes water, or grass plus whatever its label adds: a tree, rock, sheep, spawn
 * point, hunter spawn point, clone zone or numbered target area.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using PhantomGrammar.GrammarCore;
using CydeBex.Game.Entities;
using CydeBex.Game.Entities.Statics;
using CydeBex.Game.World;

namespace CydeBex.Generator
{
    /// <summary>
    /// Turns an island tile map into the entities of the play state.
    /// </summary>
    public class IslandBuilder
    {
        public static readonly IslandBuilder Instance = new IslandBuilder();

        // The saved island loaded when no map file is given.
        private static readonly string DefaultMap = Path.Combine(AppContext.BaseDirectory, "Content", "Island", "island.map");

        /// <summary>
        /// Duration and radius given to every CloneZone this builder places.
        /// </summary>
        private const float CloneZoneTime = 60f;
        private const float CloneZoneRadius = 100f;

        /// <summary>
        /// Creates the entities for every tile at the tile's centre.
        /// </summary>
        public void Build(Expression map, BoidEntityLayer entities)
        {
            entities.ChangeSize(map.Width, map.Height);
            TargetArea.ActiveIndex = 0;

            for (int y = 0; y < map.Height; y++)
            {
                for (int x = 0; x < map.Width; x++)
                {
                    // Symbols are stored row by row: on a map 10 wide, tile (3, 2) is symbol 3 + 2
                    // * 10 = 23.
                    string tile = map.Symbols[x + y * map.Width].Label;
                    // Entities sit at the tile's centre: if TileSize were 32, tile (3, 2) would be
                    // at (112, 80).
                    Vector2 position = new Vector2((x + 0.5f) * PlayState.TileSize, (y + 0.5f) * PlayState.TileSize);

                    // Water tiles get nothing else; every other tile gets grass under whatever its
                    // label adds.
                    if (tile == "sea" || tile == "water")
                    {
                        entities.AddComponent(new Water(position));
                        continue;
                    }

                    entities.AddComponent(new Grass(position));
                    switch (tile)
                    {
                        case "tree":
                            entities.AddComponent(new Tree(position));
                            break;
                        case "rock":
                            entities.AddComponent(new Rock(position, 1f, 0f));
                            break;
                        case "sheep":
                            entities.AddComponent(new Sheep(position));
                            break;
                        case "spawn":
                            entities.SpawnPoints.Add(position);
                            break;
                        case "hunter":
                            entities.HunterSpawnPoints.Add(position);
                            break;
                        case "clone":
                            entities.AddComponent(new CloneZone(position, CloneZoneTime, CloneZoneRadius));
                            break;
                        default:
                            // The number follows the six letters of "target", so "target3" makes
                            // target area 3; a suffix that is not an integer makes int.Parse
                            // throw. Unknown labels leave only grass.
                            if (tile.StartsWith("target"))
                                entities.AddComponent(new TargetArea(position, int.Parse(tile.Substring(6))));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a saved map expression and builds it; without a file name the shipped island is loaded.
        /// </summary>
        public void LoadMap(string filename, BoidEntityLayer entities)
        {
            // The expression starts with no context and the tile-map type; OpenFile fills it from
            // the file.
            Expression map = new Expression(null, ExpressionType.TileMap);
            map.OpenFile(filename ?? DefaultMap);
            Build(map, entities);
        }
    }
}
