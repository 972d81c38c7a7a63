/*
 * Matches rectangular tile patterns against a grid expression stored row by row, letting the
 * pattern be turned in quarter steps and flipped as a rule's GridTransformations allows. Each
 * pattern cell is placed by taking its offset from the rule's anchor cell (StartX, StartY),
 * applying orientation and mirror through GridPosition.Transform, and adding it to the grid
 * position of the candidate symbol. FindTileMap tries candidates and variants and appends
 * Transformations recording orientation and mirror. MarkForTransformation repeats the same
 * placement to copy ReplaceID values onto the matched cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammar.Utils
{
    internal static class FindInTileMap
    {
        /// <summary>
        /// Mutable grid coordinate: Add, Subtract and Transform change it in place, so callers
        /// build a fresh copy for each cell.
        /// </summary>
        internal struct GridPosition
        {
            public int x, y;
            public GridPosition(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
            public void Add(GridPosition other)
            {
                x += other.x;
                y += other.y;
            }
            public void Subtract(GridPosition other)
            {
                x -= other.x;
                y -= other.y;
            }
            public bool InBounds(int width, int height)
            {
                return x >= 0 && y >= 0 && x < width && y < height;
            }
            /// <summary>
            /// Row-major layout: (2, 1) in a grid 5 wide is index 7.
            /// </summary>
            public int GetIndex(int width)
            {
                return x + y * width;
            }

            /// <summary>
            /// Inverse of GetIndex: index 7 with width 5 gives (2, 1). A width of 0 yields (0, 0),
            /// and height is not used.
            /// </summary>
            public static GridPosition GetPositionFromIndex(int index, int width, int height)
            {
                if (width != 0)
                {
                    int x = index % width;
                    int y = index / width;
                    return new GridPosition(x, y);
                }
                return new GridPosition(0, 0);
            }

            /// <summary>
            /// Flips first, then rotates. Mirror bit 1 negates y and bit 2 negates x. Rotation 1
            /// maps (x, y) to (-y, x), 2 to (-x, -y) and 3 to (y, -x); any other value leaves the
            /// flipped position as it is. For example, (1, 0) under rotation 1 becomes (0, 1).
            /// </summary>
            internal void Transform(int rotation, int mirror)
            {
                if ((mirror & 0x1) > 0)
                {
                    y *= -1;
                }
                if ((mirror & 0x2) > 0)
                {
                    x *= -1;
                }

                switch (rotation)
                {
                    default:
                        return;
                    case 1:
                        int f = x;
                        x = -y;
                        y = f;
                        break;
                    case 2:
                        x *= -1;
                        y *= -1;
                        return;
                    case 3:
                        int g = x;
                        x = y;
                        y = -g;
                        break;
                }
            }
        }

        /// <summary>
        /// Rewrites a four-bit connection mask the way a tile is turned: bit i moves to (i +
        /// rotation + j) mod 4. Here j is 2 for bits 0 and 2 under mirror bit 1, and for bits 1 and
        /// 3 under mirror bit 2. Mask 1 with rotation 1 and mirror 1 becomes 8. Bits above 3 are
        /// dropped.
        /// </summary>
        internal static int TransformConnections(int connections, int rotation, int mirror)
        {
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                if ((connections & (1 << i)) > 0)
                {
                    int j = 0;
                    if ((mirror & 0x1) > 0)
                    {
                        if (i == 0 || i == 2)
                        {
                            j = 2;
                        }
                    }
                    if ((mirror & 0x2) > 0)
                    {
                        if (i == 1 || i == 3)
                        {
                            j = 2;
                        }
                    }
                    value |= 1 << ((i + rotation + j) % 4);
                }
            }
            return value;
        }

        /// <summary>
        /// Existence test with no rotation or flip, laying pattern cell (0, 0) on each grid symbol
        /// in turn.
        /// </summary>
        internal static bool FindTileMap(Expression grid, Expression pattern)
        {
            for (int i = 0; i < grid.Symbols.Count; i++)
            {
                if (Match(grid, pattern, grid.Symbols[i], 0, 0, new GridPosition(0, 0)))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void FindTileMap(List<Transformation> results, Expression grid,
                                        Rule rule, Expression pattern)
        {
            // In one-option mode candidates are visited in a random order, and the scan stops at
            // the first candidate for which the per-symbol overload returns true; otherwise every
            // candidate is tried. Non-terminals are the candidates only when the grid keeps that
            // list and the grammar tracks it.
            if (rule.Grammar.FindOnlyOneOption)
            {
                if (grid.NonTerminals != null && rule.Grammar.TrackNonTerminals)
                {
                    int[] randomSet = Misc.RandomSet(grid.NonTerminals.Count, grid.Context.Random);

                    for (int i = 0; i < grid.NonTerminals.Count; i++)
                    {
                        if (FindTileMap(results, grid, rule, pattern, grid.NonTerminals[randomSet[i]]))
                        {
                            if (rule.Grammar.FindOnlyOneOption)
                            {
                                return;
                            }
                        }
                    }
                }
                else
                {
                    int[] randomSet = rule.Grammar.GetRandomSet(grid.Symbols.Count, grid.Context.Random);

                    for (int i = 0; i < grid.Symbols.Count; i++)
                    {
                        if (FindTileMap(results, grid, rule, pattern, grid.Symbols[randomSet[i]]))
                        {
                            if (rule.Grammar.FindOnlyOneOption)
                            {
                                return;
                            }
                        }
                    }
                }
            }
            else
            {
                if (grid.NonTerminals != null && rule.Grammar.TrackNonTerminals)
                {
                    for (int i = 0; i < grid.NonTerminals.Count; i++)
                    {
                        FindTileMap(results, grid, rule, pattern, grid.NonTerminals[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < grid.Symbols.Count; i++)
                    {
                        FindTileMap(results, grid, rule, pattern, grid.Symbols[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Tries each allowed variant at one candidate: four orientations when rotation is allowed,
        /// else one, and for each the unflipped pattern plus any allowed flips. The return reflects
        /// the whole results list, so entries already present before the call also make it true.
        /// </summary>
        internal static bool FindTileMap(List<Transformation> results, Expression grid, Rule rule, Expression pattern, Symbol startFrom)
        {
            int orientations = (rule.GridTransformations & Rule.CAN_ROTATE) == Rule.CAN_ROTATE ? 4 : 1;

            for (int orientation = 0; orientation < orientations; orientation++)
            {
                FindTileMap(results, grid, rule, pattern, startFrom, orientation, 0);

                // Flipping both axes gives the same placement as orientation 2, so this pass is
                // only needed when rotation is off.
                if ((rule.GridTransformations & 6) == 6 && orientations == 1)
                {
                    FindTileMap(results, grid, rule, pattern, startFrom, orientation, 3);
                }

                if ((rule.GridTransformations & Rule.CAN_MIRROR_VER) == Rule.CAN_MIRROR_VER)
                {
                    FindTileMap(results, grid, rule, pattern, startFrom, orientation, 2);
                }
                if ((rule.GridTransformations & Rule.CAN_MIRROR_HOR) == Rule.CAN_MIRROR_HOR)
                {
                    FindTileMap(results, grid, rule, pattern, startFrom, orientation, 1);
                }
            }
            return (results.Count > 0);
        }

        internal static void FindTileMap(List<Transformation> results, 
                                        Expression grid, Rule rule, Expression pattern, 
                                        Symbol startFrom, int orientation, int mirror)
        {
            // The anchor cell is the pattern cell laid on startFrom. It must lie inside the rule's
            // Width by Height and match startFrom under this variant, and startFrom must pass the
            // execution filter, before the full pattern is checked.
            GridPosition position = new GridPosition(rule.StartX, rule.StartY);
            if (!position.InBounds(rule.Width, rule.Height) ||
                !startFrom.CompareTo(pattern.Symbols[position.GetIndex(rule.Width)], false, orientation, mirror) ||
                !startFrom.CheckFilter(rule.Grammar.ExecutionFilter))
            {
                return;
            }


            bool match = Match(grid, pattern, startFrom, orientation, mirror, position);

            if (match)
            {
                for (int i = 0; i < rule.Right.Count; i++)
                {
                    if ((rule.Right[i].CurrentProbability > 0 && rule.Right[i].ApplicationsLeft > 0) 
                        || rule.Right[i].ApplicationsLeft == -1)
                    {
                        results.Add(new Transformation(
                                                        rule,
                                                        startFrom.Index,
                                                        rule.Right[i], rule.Right[i].CurrentProbability, orientation, mirror));
                    }
                }
            }
        }

        /// <summary>
        /// Makes three passes over the pattern cells, each placing cell j the same way. The first
        /// tags each covered grid cell with ReplaceID j and fails if a cell falls outside the grid,
        /// so the tags are in place before any comparison. The second compares each cell under the
        /// variant and, on a match, sets ReplaceID to int.MaxValue on the grid cell's containers
        /// for as many levels as both container chains have. The third clears the covered cells to
        /// -1 whatever the outcome; container marks stay.
        /// </summary>
        private static bool Match(Expression grid, Expression pattern, Symbol startFrom, 
                                    int orientation, int mirror, GridPosition startPosition)
        {
            bool match = true;

            for (int j = 0; j < pattern.Symbols.Count; j++)
            {
                // For startFrom index 7 in a grid 5 wide, with pattern cell j = 3 in a pattern 2
                // wide, anchor (0, 0) and orientation 1: the grid position is (2, 1) and the
                // offset (1, 1) turns into (-1, 1), giving grid (1, 2), index 11.
                GridPosition gridPos = GridPosition.GetPositionFromIndex(startFrom.Index, grid.Width, grid.Height);
                GridPosition patternPos = GridPosition.GetPositionFromIndex(j, pattern.Width, pattern.Height);
                patternPos.Subtract(startPosition);
                patternPos.Transform(orientation, mirror);
                gridPos.Add(patternPos);

                if (!gridPos.InBounds(grid.Width, grid.Height))
                {
                    match = false;
                    break;
                }

                int indexInGrid = gridPos.GetIndex(grid.Width);
                grid.Symbols[indexInGrid].ReplaceID = j;
            }

            if (match)
            {
                for (int j = 0; j < pattern.Symbols.Count; j++)
                {
                    GridPosition gridPos = GridPosition.GetPositionFromIndex(startFrom.Index, grid.Width, grid.Height);
                    GridPosition patternPos = GridPosition.GetPositionFromIndex(j, pattern.Width, pattern.Height);
                    patternPos.Subtract(startPosition);
                    patternPos.Transform(orientation, mirror);
                    gridPos.Add(patternPos);

                    if (!gridPos.InBounds(grid.Width, grid.Height))
                    {
                        match = false;
                        break;
                    }

                    int indexInGrid = gridPos.GetIndex(grid.Width);

                    if (!grid.Symbols[indexInGrid].CompareTo(pattern.Symbols[j], false, orientation, mirror))
                    {
                        match = false;
                        grid.Symbols[indexInGrid].ReplaceID = -1;
                        break;
                    }

                    Symbol s = pattern.Symbols[j].Container;
                    Symbol g = grid.Symbols[indexInGrid].Container;
                    while (s != null && g != null)
                    {
                        g.ReplaceID = int.MaxValue;
                        s = s.Container;
                        g = g.Container;
                    }
                }
            }

            for (int j = 0; j < pattern.Symbols.Count; j++)
            {
                GridPosition gridPos = GridPosition.GetPositionFromIndex(startFrom.Index, grid.Width, grid.Height);
                GridPosition patternPos = GridPosition.GetPositionFromIndex(j, pattern.Width, pattern.Height);
                patternPos.Subtract(startPosition);
                patternPos.Transform(orientation, mirror);
                gridPos.Add(patternPos);

                if (!gridPos.InBounds(grid.Width, grid.Height))
                {
                    match = false;
                    break;
                }

                int indexInGrid = gridPos.GetIndex(grid.Width);

                grid.Symbols[indexInGrid].ReplaceID = -1;
            }

            return match;
        }

        /// <summary>
        /// Repeats Match's placement with the transformation's orientation and mirror to copy each
        /// left-hand cell's ReplaceID onto its grid cell. Cells whose index reaches past the symbol
        /// count are not written.
        /// </summary>
        internal static void MarkForTransformation(Expression grid, Expression left, 
                                                    int startX, int startY, Transformation transformation)
        {
            GridPosition offset = new GridPosition(startX, startY);
            for (int i = 0; i < left.Symbols.Count; i++)
            {
                GridPosition gridPos = GridPosition.GetPositionFromIndex(transformation.StartIndex, grid.Width, grid.Height);
                GridPosition patternPos = GridPosition.GetPositionFromIndex(i, left.Width, left.Height);
                patternPos.Subtract(offset);
                patternPos.Transform(transformation.Orientation, transformation.Mirrored);
                gridPos.Add(patternPos);

                int indexInGrid = gridPos.GetIndex(grid.Width);

                if (indexInGrid < grid.Symbols.Count)
                {
                    grid.Symbols[indexInGrid].ReplaceID = left.Symbols[i].ReplaceID;
                }
            }
        }
    }
}
