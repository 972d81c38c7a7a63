/*
 * Provides static tile-map operations for grammar instructions: mirroring, copy-expansion, tile
 * splitting, cropping, borders, inserted rows and columns, layer filtering, flood fills,
 * compartment labelling, path marking and turning a compartmentalized map into a graph. Tiles sit
 * row-major in map.Symbols at index x + y * Width, and every loop below relies on that layout.
 * Public methods that take a parameter list check it with Instruction.ParamToInt, ParamToString or
 * ParamToFloat; on a mismatch they add a syntax error to Context.Errors and return the input
 * (AnalyzeTileMap returns null). Compartmentalize writes "index" members, ConnectCompartments adds
 * "start"/"end" members from them, and AnalyzeTileMap reads all three, plus "contain", to build a
 * graph. Private static fields carry per-call search state that the public caller resets before
 * its helper runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PhantomGrammar.GrammarCore;
using Microsoft.Xna.Framework;

namespace PhantomGrammar.Utils
{
    public static class TileMapTools
    {
        /// <summary>
        /// Mirrors the left half of the map across the middle onto the right half.
        /// </summary>
        /// <param name="map">TileMap to be mirrored.</param>
        /// <returns>Mirrored tile map.</returns>
        public static Expression MirrorHorizontal(Expression map)
        {
            // Any expression that is not a tile map is returned unchanged, and the same guard
            // opens the other mirror methods.
            if (map.Type != ExpressionType.TileMap) return map;
            for(int y = 0; y < map.Height; y++)
            {
                // The bound is rounded half the width, and Math.Round rounds halves to even. Width
                // 5 gives round(2.5) = 2, so columns 0 and 1 pair with 4 and 3 and column 2 is
                // left alone. Width 7 gives round(3.5) = 4, so column 3 is paired with itself.
                for (int x = 0; x < Math.Round((double)map.Width * 0.5f); x++)
                {
                    Symbol left = map.Symbols[x + y * map.Width];
                    Symbol right = map.Symbols[map.Width - 1 - x + y * map.Width];
                    // When a column is paired with itself both lookups return the same element,
                    // and this test skips it.
                    if (left != right)
                    {
                        // The left cell wins unless it is labelled "undefined". For example, left
                        // "wall" and right "floor" makes the right cell a wall, while left
                        // "undefined" and right "floor" makes the left cell floor.
                        if (left.Label == "undefined") left.TransformInto(right, true);
                        else right.TransformInto(left, true);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Mirrors the top half of the map across the middle onto the bottom half.
        /// </summary>
        /// <param name="map">TileMap to be mirrored.</param>
        /// <returns>Mirrored tile map.</returns>
        public static Expression MirrorVertical(Expression map)
        {
            if (map.Type != ExpressionType.TileMap) return map;
            for(int x = 0; x < map.Width; x++)
            {
                // This uses the same rounded half-height bound as the horizontal version. Column x
                // is fixed, and row y pairs with row Height - 1 - y.
                for (int y = 0; y < Math.Round((double)map.Height * 0.5f); y++)
                {
                    Symbol top = map.Symbols[x + y * map.Width];
                    Symbol bottom = map.Symbols[x + (map.Height - 1 - y) * map.Width];
                    if (top != bottom)
                    {
                        // The top cell wins unless it is "undefined", in which case it takes the
                        // bottom cell's content.
                        if (top.Label == "undefined") top.TransformInto(bottom, true);
                        else bottom.TransformInto(top, true);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// This will expand the tile map horizontally by a factor of 2.
        /// Empty tiles will be left on the right, and the current tiles will be mirrored to the right side.
        /// </summary>
        /// <param name="map">The tile map to be expanded</param>
        /// <returns>The expanded tile map</returns>
        public static Expression ExpandAndMirrorHorizontal(Expression map)
        {
            if (map.Type != ExpressionType.TileMap) return map;
            // The width is doubled and the added cells are filled with "undefined" before
            // mirroring. Because left cells win unless they are undefined, the mirror pass fills
            // the new half. With width 3 doubled to 6, column 0 goes to 5, column 1 to 4 and
            // column 2 to 3.
            map.ChangeWidth(map.Width * 2, "undefined");
            return MirrorHorizontal(map);
        }

        /// <summary>
        /// This will expand the tile map vertically by a factor of 2.
        /// Empty tiles will be left on the bottom, and the current tiles will be mirrored to the bottom side.
        /// </summary>
        /// <param name="map">The tile map to expanded.</param>
        /// <returns>The expanded tile map.</returns>
        public static Expression ExpandAndMirrorVertical(Expression map)
        {
            if (map.Type != ExpressionType.TileMap) return map;
            // This is the vertical counterpart: the height is doubled with "undefined" cells, and
            // MirrorVertical then lets each top row overwrite its partner row below.
            map.ChangeHeight(map.Height * 2, "undefined");
            return MirrorVertical(map);
        }


        /// <summary>
        /// Expands the tile map horizontally by copying the whole map once more.
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        public static Expression ExpandAndCopyHorizontal(Expression map, List<object> parameters)
        {
            int copies = 0;
            // The copy count is parsed before the tile-map check, so a bad parameter list is
            // reported even for other expression types.
            if (parameters.Count != 1 || !Instruction.ParamToInt(parameters[0], ref copies))
            {
                map.Context.Errors.Add("Syntax Error: use ExpandAndCopyHorizontal(int copies).");
                return map;
            }

            if (map.Type != ExpressionType.TileMap) return map;
            // A count of zero or less leaves the map untouched.
            if (copies < 1) return map;
            int width = map.Width;
            // The new width is width * (1 + copies). For example, width 4 with 2 copies gives 12,
            // and the original columns stay as columns 0 to 3.
            map.ChangeWidth(width + width * copies, "undefined");

            for (int y = 0; y < map.Height; y++)
            {
                for (int x = width; x < map.Width; x++)
                {
                    // The source column is x % width, read in the same row with the new width as
                    // row stride. With width 4, new column 9 copies original column 1.
                    Symbol source = map.Symbols[x % width + y * map.Width];
                    Symbol target = map.Symbols[x + y * map.Width];
                    target.TransformInto(source, true);
                }
            }
            return map;
        }

        /// <summary>
        /// Expands the tile map vertically by copying the whole map once more.
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        public static Expression ExpandAndCopyVertical(Expression map, List<object> parameters)
        {
            int copies = 0;
            // This parses the copy count the same way as the horizontal version, reporting the
            // error before the type check.
            if (parameters.Count != 1 || !Instruction.ParamToInt(parameters[0], ref copies))
            {
                map.Context.Errors.Add("Syntax Error: use ExpandAndCopyVertical(int copies).");
                return map;
            }

            if (map.Type != ExpressionType.TileMap) return map;
            if (copies < 1) return map;
            int height = map.Height;
            // The new height is height * (1 + copies). Rows from the old height onward are then
            // filled from the original rows.
            map.ChangeHeight(height + height * copies, "undefined");

            for (int x = 0; x < map.Width; x++)
            {
                for (int y = height; y < map.Height; y++)
                {
                    // % and * bind left to right, so this reads row (y % height). With height 3,
                    // new row 7 copies original row 1 of the same column.
                    Symbol source = map.Symbols[x + y % height * map.Width];
                    Symbol target = map.Symbols[x + y * map.Width];
                    target.TransformInto(source, true);
                }
            }
            return map;
        }

        /// <summary>
        /// Splits each tile into a number of smaller tiles, increasing the tile map dimensions accordingly.
        /// </summary>
        /// <param name="map">The tile map of which every tile will be split.</param>
        /// <param name="parameters">The factors with which to split each tile horizontally and vertically.</param>
        /// <returns>The resulting tile map with increased dimensions.</returns>
        public static Expression SplitTiles(Expression map, List<object> parameters)
        {
            int factorX = 0;
            int factorY = 0;
            // Both split factors must be given as integers, horizontal first.
            if (parameters.Count != 2 || !Instruction.ParamToInt(parameters[0], ref factorX) || !Instruction.ParamToInt(parameters[1], ref factorY))
            {
                map.Context.Errors.Add("Syntax Error: use SplitTiles(int x, int y).");
                return map;
            }

            if (map.Type != ExpressionType.TileMap) return map;

            // Factors of zero or less are treated as 1, which means no split on that axis.
            factorX = Math.Max(factorX, 1);
            factorY = Math.Max(factorY, 1);
            int newWidth = map.Width * factorX;
            int newHeight = map.Height * factorY;


            // The result is a fresh tile map built from its type string, size and fill label, so
            // the input map's own symbol list is not resized.
            Expression newMap = new Expression(map.Context, Expression.TypeString(ExpressionType.TileMap) + newWidth + " " + newHeight + " undefined");

            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    // Integer division maps each new cell back to the tile it came from. With
                    // factorX 2 and factorY 3, new cell (5, 7) reads old cell (2, 2).
                    int oldIndex = x / factorX + y / factorY * map.Width;
                    Symbol newSymbol = newMap.Symbols[x + y * newWidth];
                    Symbol oldSymbol = map.Symbols[oldIndex];
                    newSymbol.TransformInto(oldSymbol, true);

                    // TransformInto copies only the top symbol. This loop then clones each
                    // container level beneath it, so the new cell gets its own copy of the whole
                    // stack.
                    while (oldSymbol.Container != null)
                    {
                        newSymbol.Container = oldSymbol.Container.Clone(null);
                        oldSymbol = oldSymbol.Container;
                        newSymbol = newSymbol.Container;
                    }
                }
            }
            return newMap;
        }

        /// <summary>
        /// This function expects a tile map where each tile is currently labeled as either 'border' or 'fill'.
        /// It will then find the largest area now marked as 'fill', and label other area's as 'border'.
        /// The purpose of this is to ensure contiguous passages for a random tile map.
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        public static Expression FindLargestArea(Expression map, List<object> parameters)
        {
            string border = "";
            string fill = "";
            // Two strings are required, the border label and the fill label. Only the border label
            // is used by the passes below.
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref border) || !Instruction.ParamToString(parameters[1], ref fill))
            {
                map.Context.Errors.Add("Syntax Error: use FindLargestArea(string border, string fill).");
                return map;
            }

            // maxSize is the largest region's tile count, maxArea is that region's id, and area is
            // the last id handed out, starting at 1.
            int maxSize = 0;
            int maxArea = 0;
            int area = 0;

            // Each non-border tile that is not yet tagged with a "floodfill" member starts a new
            // 4-connected region and gets the next id.
            for (int i = 0; i < map.Symbols.Count; i++)
            {
                // skip borders and already checked tiles
                if (map.Symbols[i].HasMember("floodfill") || map.Symbols[i].Label == border) continue;
                // The shared counter is reset before each region so that it counts only the tiles
                // reached by this fill.
                floodFillCount = 0;
                ++area;
                FloodFill(map, i, border, area);
                // The comparison is strict, so when two regions are the same size the one found
                // first in scan order is kept.
                if (floodFillCount > maxSize)
                {
                    maxSize = floodFillCount;
                    maxArea = area;
                }
            }

            // Every tagged tile outside the largest region is relabelled as border. The tag is
            // removed from all tagged tiles, so a later call starts with no leftover marks.
            for (int i = 0; i < map.Symbols.Count; i++)
            {
                if (map.Symbols[i].HasMember("floodfill"))
                {
                    if (map.Symbols[i].GetMemberValue<int>("floodfill", 0) != maxArea)
                        map.Symbols[i].Label = border;
                    map.Symbols[i].RemoveMember("floodfill");
                }
            }

            return map;
        }
        /// <summary>
        /// This holds the tile count of the region being filled. It is shared between
        /// FindLargestArea and the recursive FloodFill below.
        /// </summary>
        private static int floodFillCount;
        /// <summary>
        /// Helper function for FindLargestArea, flood fills an area marked by a specific ID.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="area"></param>
        private static void FloodFill(Expression map, int index, string border, int area)
        {
            // Recursion stops at an index past the end, at a tile already tagged, or at a border
            // tile. Negative indices cannot occur because of the x/y guards below.
            if (index >= map.Symbols.Count || map.Symbols[index].HasMember("floodfill") || map.Symbols[index].Label == border) return;
            map.Symbols[index].SetMember("floodfill", area);
            floodFillCount++;

            // Each neighbour call is guarded by the tile's column and row, so a fill never wraps
            // from the end of one row to the start of the next.
            int x = index % map.Width;
            int y = index / map.Width;

            if (x > 0) FloodFill(map, index - 1, border, area);
            if (x < map.Width - 1) FloodFill(map, index + 1, border, area);
            if (y > 0) FloodFill(map, index - map.Width, border, area);
            if (y < map.Height - 1) FloodFill(map, index + map.Width, border, area);
        }

        public static Expression AnalyzeTileMap(Expression map, List<object> parameters)
        {
            float scale = 2;
            // A single float scale is required, and it multiplies the compartment centroids when
            // they are placed as node positions.
            if(parameters.Count != 1 || !Instruction.ParamToFloat(parameters[0], ref scale))
            {
                map.Context.Errors.Add("Syntax Error: use AnalyzeTileMap(float scale).");
                // Unlike the other operations, a bad parameter list returns null here rather than
                // the input map.
                return null;
            }

            // nodes collects clones of two kinds of tile: connection tiles with nonzero "start"
            // and "end", and one representative tile per compartment with both of those zeroed.
            // compartmentData holds, per compartment index, the sum of x in X, the sum of y in Y
            // and the tile count in Z.
            List<Symbol> nodes = new List<Symbol>();
            List<Vector3> compartmentData = new List<Vector3>();

            for(int i = 0; i < map.Symbols.Count; i++)
            {
                int index = map.Symbols[i].GetMemberValue<int>("index", 0);
                int start = map.Symbols[i].GetMemberValue<int>("start", 0);
                int end = map.Symbols[i].GetMemberValue<int>("end", 0);
                // A connection tile is cloned as is. If it also belongs to a compartment, the
                // block below may clone it a second time as that compartment's representative.
                if (start != 0 && end != 0)
                {
                    nodes.Add(map.Symbols[i].Clone(null));
                }

                // 断片化コンパートメントならデータを保存する
                if (index != 0)
                {
                    while (compartmentData.Count <= index) compartmentData.Add(new Vector3(0, 0, 0));
                    // A Z of zero means this is the first tile seen for this index. That tile is
                    // cloned with "start" and "end" set to 0 so that the later passes treat it as
                    // a node.
                    Vector3 data = compartmentData[index];
                    // 端子タイルか判定し、端子タイルなら、記録情報を初期化
                    if (data.Z == 0)
                    {
                        Symbol terminal = map.Symbols[i].Clone(null);
                        terminal.SetMember("start", 0);
                        terminal.SetMember("end", 0);
                        nodes.Add(terminal);
                    }
                    data.Z++;
                    data.X += i % map.Width;
                    data.Y += i / map.Width;
                    // Vector3 is a struct, so the updated copy has to be written back or the sums
                    // would be lost.
                    compartmentData[index] = data;
                }
            }

            Expression graph = new Expression(map.Context, ExpressionType.Graph);

            for (int i = 0; i < nodes.Count; i++)
            {
                int index = nodes[i].GetMemberValue<int>("index", 0);
                int start = nodes[i].GetMemberValue<int>("start", 0);
                int end = nodes[i].GetMemberValue<int>("end", 0);
                // Only the zeroed representatives become graph nodes, one per compartment index.
                if (start == 0 && end == 0)
                {
                    Symbol node = new Symbol(graph, "node", true);
                    node.TransformInto(nodes[i], false);
                    // ReplaceID stores the compartment index so that the edge pass can find this
                    // node with FindSymbolByReplaceID.
                    node.ReplaceID = index;
                    node.Type = SymbolType.Node;
                    // The position is the compartment's mean tile position times scale, shifted so
                    // that the map centre is at the origin. For example, tiles at x = 2, 3 and 4
                    // give a sum of 9 and a count of 3; with scale 2 and width 10 the result is 2
                    // * 9 / 3 - 10 = -4.
                    node.Vertices[0].X = scale * compartmentData[index].X / compartmentData[index].Z - (scale * map.Width * 0.5f);
                    node.Vertices[0].Y = scale * compartmentData[index].Y / compartmentData[index].Z - (scale * map.Height * 0.5f);
                    // The compartment's tile count is kept as a member on the node.
                    node.SetMember("compartmentSize", (int)compartmentData[index].Z);
                }
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                int index = nodes[i].GetMemberValue<int>("index", 0);
                int start = nodes[i].GetMemberValue<int>("start", 0);
                int end = nodes[i].GetMemberValue<int>("end", 0);
                // Each connection tile becomes an edge from the node with its "start" index to the
                // node with its "end" index. If either node is missing, no edge is made.
                if (start != 0 && end != 0)
                {
                    Symbol startNode = graph.FindSymbolByReplaceID(start);
                    Symbol endNode = graph.FindSymbolByReplaceID(end);
                    if (endNode != null && startNode != null)
                    {
                        Symbol edge = new Symbol(graph, "node", true);
                        edge.TransformInto(nodes[i], false);
                        // The edge is relabelled "edge" only when the connection tile itself has a
                        // compartment index; otherwise it keeps the label TransformInto gave it.
                        if (index > 0) edge.Label = "edge";
                        edge.Start = startNode;
                        edge.End = endNode;
                        edge.Type = SymbolType.Edge;
                    }
                }
            }

            // Inputs and outputs are built so that MarkDoubleEdges can follow them. The replace
            // IDs and start/end members are then dropped because they were only needed for
            // linking.
            graph.CreateInputsAndOutputs();
            graph.ClearReplaceIDs();
            graph.RemoveMembers("start");
            graph.RemoveMembers("end");

            // Each node marks its duplicate edges, and the reverse loop deletes edges with mark 1.
            // Going backwards keeps RemoveAt from shifting symbols that have not been checked yet.
            for (int i = 0; i < graph.Symbols.Count; i++)
            {
                if (!graph.Symbols[i].IsEdge())
                    GraphTools.MarkDoubleEdges(graph.Symbols[i]);
            }
            for (int i = graph.Symbols.Count - 1; i >= 0; i--)
            {
                if (graph.Symbols[i].IsEdge() && graph.Symbols[i].Mark == 1)
                    graph.Symbols.RemoveAt(i);
            }
            // The connections are rebuilt because edges were removed, and the marks are cleared
            // for later use.
            graph.CreateInputsAndOutputs();
            graph.ClearMarks();
            

            // コンテインメント構造を付加する
            for (int i = 0; i < map.Symbols.Count; i++)
            {
                // A tile with a compartment index and a non-empty "contain" member adds a
                // contained child to that compartment's node.
                int index = map.Symbols[i].GetMemberValue<int>("index", 0);
                string contain = map.Symbols[i].GetMemberValue<string>("contain", "");
                if (index > 0 && contain != "")
                {
                    Symbol parent = null;
                    // The parent is the first graph symbol whose "index" member matches. If none
                    // matches, no child is added for this tile.
                    for (int j = 0; j < graph.Symbols.Count; j++)
                    {
                        if (graph.Symbols[j].GetMemberValue<int>("index", 0) == index)
                        {
                            parent = graph.Symbols[j];
                            break;
                        }
                    }
                    if (parent != null)
                    {
                        // The child is a clone of the tile added to the graph, relabelled with the
                        // contain value and typed as a node. Its index member is removed before a
                        // "contains" edge links the parent to it.
                        Symbol child = map.Symbols[i].Clone(graph);
                        child.Label = contain;
                        child.Type = SymbolType.Node;
                        child.RemoveMember("index");
                        Symbol containEdge = new Symbol(graph, "contains", false);
                        containEdge.Start = parent;
                        containEdge.End = child;
                        containEdge.Type = SymbolType.ContainmentEdge;
                    }
                }
            }
            // The connections are rebuilt again so that the containment edges appear in inputs and
            // outputs.
            graph.CreateInputsAndOutputs();
            graph.ClearMarks();

            return graph;
        }


        /// <summary>
        /// A more optimized version for a fill algorithm for specific tile maps.
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        public static Expression FloodFill(Expression map, List<object> parameters)
        {
            string fill = "";
            string border = "";
            // The first string is the label to spread and the second is the label that blocks it.
            if(parameters.Count == 2 && Instruction.ParamToString(parameters[0], ref fill) && Instruction.ParamToString(parameters[1], ref border) )
            {
                return FloodFill(map, fill, border);
            }
            else
            {
                map.Context.Errors.Add("Syntax Error: use FloodFill(string label, string member = null).");
                return map;
            }
        }

        /// <summary>
        /// Every tile that can reach an existing fill tile through tiles that are neither fill nor
        /// border is relabelled as fill. For example, the row "F . . B ." fills the two dots before
        /// B, while the dot after B is filled only if another route reaches it.
        /// </summary>
        private static Expression FloodFill(Expression map, string fill, string border)
        {
            int filled = 0;
            List<int> stack = new List<int>();
            for (int y = 0; y < map.Height; y++)
            {
                for (int x = 0; x < map.Width; x++)
                {
                    int index = x + y * map.Width;
                    // The seeding pass pushes every non-fill, non-border neighbour of every
                    // existing fill tile before any spreading starts.
                    if (map.Symbols[index].Label != fill) continue;

                    // Each of these checks is guarded by the tile's column or row, so a neighbour
                    // never wraps across a row edge.
                    if (x > 0 && map.Symbols[index - 1].Label != fill && map.Symbols[index - 1].Label != border) stack.Add(index - 1);
                    if (x < map.Width - 1 && map.Symbols[index + 1].Label != fill && map.Symbols[index + 1].Label != border) stack.Add(index + 1);
                    if (y > 0 && map.Symbols[index - map.Width].Label != fill && map.Symbols[index - map.Width].Label != border) stack.Add(index - map.Width);
                    if (y < map.Height - 1 && map.Symbols[index + map.Width].Label != fill && map.Symbols[index + map.Width].Label != border) stack.Add(index + map.Width);
                }
            }

            while (stack.Count > 0)
            {
                // Items are taken from the front of the list, so the fill proceeds breadth-first.
                // A tile can be queued more than once, and the label check below skips repeats.
                int index = stack[0];
                stack.RemoveAt(0);
                if (map.Symbols[index].Label != fill)
                {
                    map.Symbols[index].Label = fill;
                    filled++;
                    int x = index % map.Width;
                    int y = index / map.Width;
                    if (x > 0 && map.Symbols[index - 1].Label != fill && map.Symbols[index - 1].Label != border) stack.Add(index - 1);
                    if (x < map.Width - 1 && map.Symbols[index + 1].Label != fill && map.Symbols[index + 1].Label != border) stack.Add(index + 1);
                    if (y > 0 && map.Symbols[index - map.Width].Label != fill && map.Symbols[index - map.Width].Label != border) stack.Add(index - map.Width);
                    if (y < map.Height - 1 && map.Symbols[index + map.Width].Label != fill && map.Symbols[index + map.Width].Label != border) stack.Add(index + map.Width);
                }
            }
            // The count of relabelled tiles is reported through Context.Results.
            map.Context.Results.Add("Changed " + filled + " tile(s).");
            return map;
        }

        /// <summary>
        /// Crops the empty border around the map.
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static Expression ShrinkWrap(Expression expression, List<object> parameters)
        {
            string tile = "";
            if (parameters.Count != 1 || !Instruction.ParamToString(parameters[0], ref tile))
            {
                expression.Context.Errors.Add("Syntax Error: use ShrinkWrap(string tile).");
                return expression;
            }

            // The bounding box starts inverted (left = Width, right = 0) so that the first tile
            // that is not the given label sets all four sides.
            int left = expression.Width;
            int right = 0;
            int top = expression.Height;
            int bottom = 0;
            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                if (expression.Symbols[i].Label != tile)
                {
                    int x = i % expression.Width;
                    int y = i / expression.Width;
                    left = Math.Min(x, left);
                    right = Math.Max(x, right);
                    top = Math.Min(y, top);
                    bottom = Math.Max(y, bottom);
                }
            }
            // The box grows by one tile on each side where the map allows, which leaves a one-tile
            // margin of the empty label. For example, content in columns 3 to 5 of a 10-wide map
            // crops to columns 2 to 6, a width of 5.
            if (left > 0) left--;
            if (right < expression.Width - 1) right++;
            if (top > 0) top--;
            if (bottom < expression.Height - 1) bottom++;

            int width = right - left + 1;
            int height = bottom - top + 1;

            return DoCrop(expression, left, top, width, height);
        }

        /// <summary>
        /// Does actual cropping based on the four main parameters.
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private static Expression DoCrop(Expression expression, int left, int top, int width, int height)
        {
            // This builds a new map of the requested size and copies the rectangle whose top-left
            // corner is (left, top). The rectangle must lie inside the source. Crop clamps it;
            // ShrinkWrap and CropToMarker derive it from a bounding box.
            Expression newExpr = new Expression(expression.Context, Expression.TypeString(ExpressionType.TileMap) + width + " " + height + " undefined");
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = (x + left) + (y + top) * expression.Width;
                    newExpr.Symbols[x + y * width].TransformInto(expression.Symbols[index], true);
                    // Each copied cell gets fresh clones of the source's container chain rather
                    // than sharing it.
                    if (expression.Symbols[index].Container != null)
                        AddContainer(newExpr.Symbols[x + y * width], expression.Symbols[index].Container);

                    // Each symbol's index is set to its position in the cropped map.
                    newExpr.Symbols[x + y * width].SetIndex(x + y * width);
                }
            }
            return newExpr;
        }

        public static Expression AddBorder(Expression expression, List<object> parameters)
        {
            int borderSize = 1;
            string borderTile = "undefined";
            if(parameters.Count != 2 || !Instruction.ParamToInt(parameters[0], ref borderSize) || !Instruction.ParamToString(parameters[1], ref borderTile))
            {
                expression.Context.Errors.Add("Syntax Error: use AddBorder(int bordersize, String symboltype).");
                return expression;
            }

            // Each dimension grows by twice the border size. A 5 x 4 map with border 2 becomes 9 x
            // 8, and the original is placed at offset (2, 2).
            int newWidth = expression.Width + 2 * borderSize;
            int newHeight = expression.Height + 2 * borderSize;

            // An empty border label falls back to "undefined".
            if (borderTile == "") borderTile = "undefined";

            // The new map is filled entirely with the border label, and the original tiles then
            // overwrite its interior.
            Expression newExpr = new Expression(expression.Context, Expression.TypeString(ExpressionType.TileMap) + newWidth + " " + newHeight + " " + borderTile);
            for (int y = 0; y < expression.Height; y++)
            {
                for (int x = 0; x < expression.Width; x++)
                {
                    int index = x + y * expression.Width;
                    newExpr.Symbols[(x + borderSize) + (y + borderSize) * newWidth].TransformInto(expression.Symbols[index], true);
                    if (expression.Symbols[index].Container != null)
                        AddContainer(newExpr.Symbols[(x + borderSize) + (y + borderSize) * newWidth], expression.Symbols[index].Container);
                }
            }
            return newExpr;
        }

        public static Expression AddRow(Expression expression, List<object> parameters)
        {
            int borderSize = 1;
            string borderTile = "undefined";
            int atRow = 0;
            // The parameters are read in the order row index, row count, label. The new rows are
            // inserted before row atRow.
            if (parameters.Count != 3 || !Instruction.ParamToInt(parameters[0], ref atRow) || !Instruction.ParamToInt(parameters[1], ref borderSize) || !Instruction.ParamToString(parameters[2], ref borderTile))
            {
                expression.Context.Errors.Add("Syntax Error: use AddRow(int rowWidth, rowIndex, symbolType).");
                return expression;
            }
            if (borderTile == "") borderTile = "undefined";

            int newWidth = expression.Width;
            int newHeight = expression.Height + borderSize;

            // トランスフォームを解除する必要があるが、めんどい方法だけど、複製して同じサイズなので、現在の配置を再構築している。
            Expression old = expression.Clone();
            // The snapshot has to be taken before the symbol list is cleared, because every cell
            // is rebuilt from old. The height is raised before the loop so that it already matches
            // the rebuilt list.
            expression.Symbols.Clear();
            expression.Height += borderSize;

            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    int index = x + y * newWidth;

                    // Rows above the insertion point keep their index, because the width is
                    // unchanged.
                    if (y < atRow)
                    {
                        Symbol newSymbol = new Symbol(null, old.Symbols[index].Label, false);
                        if (old.Symbols[index].Container != null) AddContainer(newSymbol, old.Symbols[index].Container);
                        // The members are added from the old symbol's Members list into the new
                        // symbol, and containers are cloned through AddContainer.
                        if(old.Symbols[index].Members.Count != 0)
                        {
                            foreach (Symbol.Member member in old.Symbols[index].Members)
                                newSymbol.Members.Add(member);
                        }

                        expression.Symbols.Add(newSymbol);
                        newSymbol.ParentExpression = expression;
                    }
                    else if (y >= atRow + borderSize)
                    {
                        // Rows after the inserted band read from borderSize rows earlier. For
                        // example, with atRow 1 and borderSize 2, new row 3 copies old row 1,
                        // since oldIndex = x + (y - borderSize) * Width.
                        int oldIndex = x + y * old.Width - borderSize * newWidth;
                        Symbol newSymbol = new Symbol(null, old.Symbols[oldIndex].Label, false);
                        if (old.Symbols[oldIndex].Container != null) AddContainer(newSymbol, old.Symbols[oldIndex].Container);
                        if (old.Symbols[oldIndex].Members.Count != 0)
                        {
                            foreach (Symbol.Member member in old.Symbols[oldIndex].Members)
                                newSymbol.Members.Add(member);
                        }

                        expression.Symbols.Add(newSymbol);
                        newSymbol.ParentExpression = expression;
                    }
                    else
                    {
                        // Rows in the inserted band are new symbols with the given label.
                        Symbol newSymbol = new Symbol(null, borderTile, false);
                        expression.Symbols.Add(newSymbol);
                        newSymbol.ParentExpression = expression;
                    }
                }
            }

            // The symbols are renumbered after the rebuild so that each index matches its new
            // position.
            expression.SetIndices();
            return expression;
        }

        public static Expression AddColumn(Expression expression, List<object> parameters)
        {
            int borderSize = 1;
            string borderTile = "undefined";
            int atColumn = 0;
            // The parameters are read in the order column index, column count, label. The new
            // columns are inserted before column atColumn.
            if (parameters.Count != 3 || !Instruction.ParamToInt(parameters[0], ref atColumn) || !Instruction.ParamToInt(parameters[1], ref borderSize) || !Instruction.ParamToString(parameters[2], ref borderTile))
            {
                expression.Context.Errors.Add("Syntax Error: use AddRow(int colWidth, colIndex, symbolType).");
                return expression;
            }
            if (borderTile == "") borderTile = "undefined";

            int newWidth = expression.Width + borderSize;
            int newHeight = expression.Height;

            // トランスフォームを解除する必要があるが、めんどい方法だけど、複製して同じサイズなので、現在の配置を再構築している。
            Expression old = expression.Clone();
            // The symbols are cleared after the snapshot, and the width is widened before the
            // rebuild, just as in AddRow.
            expression.Symbols.Clear();
            expression.Width += borderSize;

            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    if (x < atColumn)
                    {
                        // Columns left of the insertion point are read with the old width as row
                        // stride, because the new stride is larger.
                        int index = x + y * old.Width;
                        Symbol newSymbol = new Symbol(null, old.Symbols[index].Label, false);
                        if (old.Symbols[index].Container != null) AddContainer(newSymbol, old.Symbols[index].Container);
                        if (old.Symbols[index].Members.Count != 0)
                        {
                            foreach (Symbol.Member member in old.Symbols[index].Members)
                                newSymbol.Members.Add(member);
                        }

                        expression.Symbols.Add(newSymbol);
                        newSymbol.ParentExpression = expression;
                    }
                    else if (x >= atColumn + borderSize)
                    {
                        // Columns after the inserted band shift left by borderSize. With atColumn
                        // 2 and borderSize 1, new column 4 reads old column 3.
                        int oldIndex = x - borderSize + y * old.Width;
                        Symbol newSymbol = new Symbol(null, old.Symbols[oldIndex].Label, false);
                        if (old.Symbols[oldIndex].Container != null) AddContainer(newSymbol, old.Symbols[oldIndex].Container);
                        if (old.Symbols[oldIndex].Members.Count != 0)
                        {
                            foreach (Symbol.Member member in old.Symbols[oldIndex].Members)
                                newSymbol.Members.Add(member);
                        }

                        expression.Symbols.Add(newSymbol);
                        newSymbol.ParentExpression = expression;
                    }
                    else
                    {
                        Symbol newSymbol = new Symbol(null, borderTile, false);
                        expression.Symbols.Add(newSymbol);
                        newSymbol.ParentExpression = expression;
                    }
                }
            }

            // The symbols are renumbered so that each index matches the widened layout.
            expression.SetIndices();
            return expression;
        }

        /// <summary>
        /// This recursively clones a container chain level by level, so the target ends up with its
        /// own copy of every level beneath it.
        /// </summary>
        private static void AddContainer(Symbol symbol, Symbol container)
        {
            symbol.Container = container.Clone(null);
            if (container.Container != null)
                AddContainer(symbol.Container, container.Container);
        }

        public static Expression Crop(Expression expression, List<object> parameters)
        {
            int top = 0;
            int left = 0;
            int width = 0;
            int height = 0;

            if (parameters.Count != 4 || !Instruction.ParamToInt(parameters[0], ref left) || !Instruction.ParamToInt(parameters[1], ref top) || !Instruction.ParamToInt(parameters[2], ref width) || !Instruction.ParamToInt(parameters[3], ref height) )
            {
                expression.Context.Errors.Add("Syntax Error: use Crop(int left, int top, in width, in height).");
                return expression;
            }
            // left is clamped to 0..Width-1, and width is then clamped so the box stays in the
            // map. Width 10, left 8 and width 5 give a width of 2; negative values become 0.
            left = Math.Min(Math.Max(left, 0), expression.Width - 1);
            width = Math.Min(Math.Max(width, 0), expression.Width - left);
            top = Math.Min(Math.Max(top, 0), expression.Height - 1);
            height = Math.Min(Math.Max(height, 0), expression.Height - top);

            return DoCrop(expression, left, top, width, height);
        }

        public static Expression CropToMarker(Expression expression, List<object> parameters)
        {
            string border = "";
            if (parameters.Count != 1 || !Instruction.ParamToString(parameters[0], ref border))
            {
                expression.Context.Errors.Add("Syntax Error: use CropToMarker(string marker).");
                return expression;
            }

            // This finds the bounding box of the marker tiles, starting inverted so that the first
            // marker sets all four sides.
            int left = expression.Width;
            int right = 0;
            int top = expression.Height;
            int bottom = 0;
            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                if (expression.Symbols[i].Label == border)
                {
                    int x = i % expression.Width;
                    int y = i / expression.Width;
                    left = Math.Min(x, left);
                    right = Math.Max(x, right);
                    top = Math.Min(y, top);
                    bottom = Math.Max(y, bottom);
                }
            }

            // Each side then moves one tile inward, so the crop keeps only the inside of a marker
            // frame. For example, markers in columns 2 and 8 give columns 3 to 7, a width of 5.
            if (left < expression.Width - 1) left++;
            if (right > 0) right--;
            if (top < expression.Height - 1) top++;
            if (bottom > 0) bottom--;

            int width = right - left + 1;
            int height = bottom - top + 1;

            return DoCrop(expression, left, top, width, height);
        }

        /// <summary>
        /// The method returns the number of end tiles, 0 on a bad parameter list, and -1 when the
        /// map is not a tile map, the start or end is missing, or no end is reached.
        /// </summary>
        public static int MarkPath(Expression map, List<object> parameters)
        {
            string start = "";
            string end = "";
            string path = "";
            string walkable = "";
            if (parameters.Count != 4 || !Instruction.ParamToString(parameters[0], ref start) || !Instruction.ParamToString(parameters[1], ref end) || !Instruction.ParamToString(parameters[2], ref path) || !Instruction.ParamToString(parameters[3], ref walkable))
            {
                map.Context.Errors.Add("Syntax Error: use MarkPath(string start, string end, string path, string walkable).");
                return 0;
            }

            if (map.Type != ExpressionType.TileMap)
            {
                map.Context.Errors.Add("MarkPath: Expression is not a tile map");
                return -1;
            }
            // The tiles are connected first, because the search below walks each tile's Outputs.
            map.ConnectTiles();

            // These symbols serve only as templates for CompareTo against the map's tiles.
            Symbol startSymbol = new Symbol(null, start, true);
            Symbol endSymbol = new Symbol(null, end, true);
            Symbol pathSymbol = new Symbol(null, path, true);
            pathSymbol.Type = SymbolType.Tile;
            Symbol walkableSymbol = new Symbol(null, walkable, true);

            // Set up initial marks

            for (int i = 0; i < map.Symbols.Count; i++)
            {
                // A walkable tile starts at Mark int.MaxValue, meaning not yet reached, with Data
                // set to its "cost" member (default 1). Every other tile gets Mark -1, and the
                // search never enters those.
                if (map.Symbols[i].CompareTo(walkableSymbol, true))
                {
                    map.Symbols[i].Mark = int.MaxValue;
                    map.Symbols[i].Data = map.Symbols[i].GetMemberValue<int>("cost", 1);
                }

                else map.Symbols[i].Mark = -1;
            }

            // The first matching tile in index order is the start.
            int starti = -1;
            for (int i = 0; i < map.Symbols.Count; i++)
            {
                if (map.Symbols[i].CompareTo(startSymbol, true))
                {
                    starti = i;
                    break;
                }
            }

            if (starti < 0)
            {
                map.Context.Results.Add("MarkPath: No start tile found...");
                return -1;
            }

            int endsMarked = 0;
            for (int i = 0; i < map.Symbols.Count; i++)
            {
                // An end tile must also be walkable (Mark of 0 or more) and must not be the start.
                // A Data of 0 is how MarkDistance recognises it, and it also makes entering an end
                // tile cost nothing.
                if (map.Symbols[i].Mark >= 0 && map.Symbols[i].CompareTo(endSymbol, false))
                {
                    if (i == starti) continue;
                    endsMarked++;
                    map.Symbols[i].Mark = int.MaxValue;
                    map.Symbols[i].Data = 0;
                }
            }

            if (endsMarked == 0)
            {
                map.Context.Results.Add("MarkPath: No end tile found...");
                return -1;
            }

            // Start searching for distance to end node

            maxIteration = map.Symbols.Count;

            // The open list and the iteration budget are reset for this search. The budget is one
            // step per tile, and the start gets distance 0.
            openList = new List<Symbol>();
            map.Symbols[starti].Mark = 0;
            // The search returns the index of the first end tile taken from the open list, or -1.
            int node = MarkDistance(map.Symbols[starti]);

            if (node < 0)
            {
                map.Context.Results.Add("MarkPath: No end node reached...");
                return -1;
            }

            // The path length is reset before the trace-back, which counts the end tile and every
            // tile it relabels.
            pathLength = 0;

            MarkPath(map, map.Symbols[node], pathSymbol);

            map.ClearMarks();
            map.Context.Results.Add("MarkPath: path found of " + pathLength + " tiles");
            // The marks are cleared once the path has been drawn.
            return endsMarked;
        }
        /// <summary>
        /// This is the remaining step budget for the current MarkDistance run.
        /// </summary>
        private static int maxIteration;
        /// <summary>
        /// This is a cheapest-first search. Mark holds the best known distance and Data is the cost
        /// of entering a tile. It relaxes each output whose Mark exceeds node.Mark + Data: a tile
        /// with Mark 3 and a neighbour at MaxValue with cost 2 sets that neighbour to 5. It then
        /// recurses on the open-list entry with the lowest Mark.
        /// </summary>
        private static int MarkDistance(Symbol node)
        {
            maxIteration--;
            if (maxIteration <= 0) return -1;
            // Reaching a tile whose Data is 0, which is an end tile, finishes the search with its
            // index.
            if (node.Data == 0) return node.Index;
            for (int i = 0; i < node.Outputs.Count; i++)
            {
                // Blocked tiles have Mark -1, so this test never passes for them and they are
                // never queued.
                if (node.Outputs[i].Mark > node.Mark + node.Outputs[i].Data)
                {
                    node.Outputs[i].Mark = node.Mark + node.Outputs[i].Data;
                    bool inserted = false;
                    // The neighbour is inserted before the first entry with a larger Mark, which
                    // keeps the list sorted ascending. Any later entry for the same tile, holding
                    // its older and larger distance, is removed.
                    for (int j = 0; j < openList.Count; j++)
                    {
                        if (inserted && openList[j] == node.Outputs[i])
                        {
                            openList.RemoveAt(j);
                            break;
                        }

                        if (!inserted && openList[j].Mark > node.Outputs[i].Mark)
                        {
                            openList.Insert(j, node.Outputs[i]);
                            inserted = true;
                        }
                    }

                    // If no larger entry exists, the neighbour goes to the end of the list.
                    if (!inserted) openList.Add(node.Outputs[i]);
                }
            }

            // An empty open list means every reachable tile has been handled without finding an
            // end.
            if (openList.Count > 0)
            {
                Symbol next = openList[0];
                openList.RemoveAt(0);
                return MarkDistance(next);
            }

            return -1;
        }

        /// <summary>
        /// This holds the length counted by the trace-back for the current MarkPath run.
        /// </summary>
        private static int pathLength;
        /// <summary>
        /// This is the list of tiles waiting to be expanded, kept sorted by Mark.
        /// </summary>
        private static List<Symbol> openList;
        /// <summary>
        /// This walks back from the end tile by stepping each time to the neighbour with the lowest
        /// non-negative Mark below the current one, or equal to it if none is lower. Ties are
        /// broken with the context's Random. Every visited tile is relabelled as path, and the walk
        /// stops when the next step would be the start (Mark 0) or there is no candidate.
        /// </summary>
        private static void MarkPath(Expression map, Symbol node, Symbol path)
        {
            List<Symbol> candidates = new List<Symbol>();

            // The current tile's Mark is set to MaxValue so that it cannot be chosen again from a
            // neighbour.
            int mark = node.Mark;
            node.Mark = int.MaxValue;
            pathLength++;

            for (int i = 0; i < node.Outputs.Count; i++)
            {
                if (node.Outputs[i].Mark < mark && node.Outputs[i].Mark >= 0)
                    mark = node.Outputs[i].Mark;
            }

            for (int i = 0; i < node.Outputs.Count; i++)
            {
                if (node.Outputs[i].Mark == mark) candidates.Add(node.Outputs[i]);
            }
            // For example, if the end has Mark 4 and its neighbours have 3, 3 and 5, one of the
            // two 3s is picked at random.
            int randomIndex = map.Context.Random.Next(candidates.Count);
            if (candidates.Count == 0 || candidates[randomIndex].Mark == 0) return;

            candidates[randomIndex].TransformInto(path, true);
            MarkPath(map, candidates[randomIndex], path);
        }

        /// <summary>
        /// Keeps only a single layer of tiles. All other tiles are discarded.
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static Expression Filter(Expression expression, List<object> parameters)
        {
            // The result is a new map of the same size filled with "undefined". Every parameter
            // that is a string is a label to keep, and other parameter types are ignored.
            Expression newExpr = new Expression(expression.Context, Expression.TypeString(ExpressionType.TileMap) + expression.Width + " " + expression.Height + " undefined");
            for (int y = 0; y < expression.Height; y++)
            {
                for (int x = 0; x < expression.Width; x++)
                {
                    int index = x + y * expression.Width;
                    Symbol selectSymbol = expression.Symbols[index];
                    // The loop walks from the top symbol down through its containers and stops at
                    // the first one whose label is in the parameter list.
                    while (selectSymbol != null)
                    {
                        bool found = false;
                        for (int i = 0; i < parameters.Count; i++)
                        {
                            if (parameters[i] is string && selectSymbol.Label == (String)parameters[i])
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found) break;
                        selectSymbol = selectSymbol.Container;
                    }

                    // A cell with no matching layer stays "undefined". Otherwise the matching
                    // layer is copied onto the new map.
                    if (selectSymbol != null)
                    {
                        newExpr.Symbols[index].TransformInto(selectSymbol, true);
                    }
                }
            }
            return newExpr;
        }

        public static Expression Compartmentalize(Expression map, List<object> parameters)
        {
            // areaTileが対象地形です。
            string areaTile = "";
            bool negative = false;
            int compartmentSize = 0;
            // The parameters are the area label and the target compartment size in tiles.
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref areaTile) || !Instruction.ParamToInt(parameters[1], ref compartmentSize))
            {
                map.Context.Errors.Add("Syntax Error: use Compartmentalize(string areaTile, int compartmentSize).");
                return map;
            }

            // A leading "!" inverts the selection: every tile not carrying the label is eligible,
            // and compartments then grow only between tiles with the same label.
            if (areaTile.StartsWith("!"))
            {
                negative = true;
                areaTile = areaTile.Substring(1);
            }
            // In data, -1 marks an excluded tile, 0 a tile not yet assigned, and a positive value
            // its compartment id.
            int[] data = new int[map.Symbols.Count];
            int cur = 0;
            if (negative)
            {
                for (int i = 0; i < map.Symbols.Count; i++)
                {
                    if (map.Symbols[i].Label != areaTile)
                        data[i] = 0;
                    else
                        data[i] = -1;
                }

                // Tiles are scanned in index order, and each unassigned one seeds the next
                // compartment, numbered from 1. Leftover tiles that a growing compartment did not
                // take end up as compartments of their own.
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == 0)
                    {
                        cur++;
                        CreateCompartmentWithCheck(ref data, i, cur, compartmentSize, map);
                    }
                }
            }
            else
            {
                for (int i = 0; i < map.Symbols.Count; i++)
                {
                    if (map.Symbols[i].Label == areaTile)
                        data[i] = 0;
                    else
                        data[i] = -1;
                }

                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == 0)
                    {
                        cur++;
                        CreateCompartment(ref data, i, cur, compartmentSize, map);
                    }
                }
            }

            int numChanged = 0;
            // Each assigned tile gets its compartment id as an "index" member, which
            // ConnectCompartments and AnalyzeTileMap later read.
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] > 0)
                {
                    map.Symbols[i].SetMember("index", data[i]);
                    ++numChanged;
                }
            }

            map.Context.Results.Add(numChanged + " tile(s) changed. " + cur + " compartments created");
            return map;
        }

        /// <summary>
        /// This grows a compartment breadth-first from the seed over unassigned 4-neighbours. The
        /// size limit is checked only before each tile is expanded, and one expansion can add up to
        /// four tiles. A size of 1 or less keeps only the seed, while size 2 can yield up to 5
        /// tiles.
        /// </summary>
        private static void CreateCompartment(ref int[] data, int index, int area, int size, Expression map)
        {
            List<int> stack = new List<int>();
            int stackSize = 1;

            stack.Add(index);
            data[index] = area;

            int iCompartment = 0;
            // Growth stops once the compartment has reached the size or when there are no
            // unexpanded tiles left.
            while (stackSize < size && stack.Count > iCompartment)
            {
                index = stack[iCompartment++];

                int x = index % map.Width;
                int y = index / map.Width;
                if (x > 0 && data[index - 1] == 0)
                {
                    stack.Add(index - 1);
                    data[index - 1] = area;
                    stackSize++;
                }
                if (x < map.Width - 1 && data[index + 1] == 0)
                {
                    stack.Add(index + 1);
                    data[index + 1] = area;
                    stackSize++;
                }
                if (y > 0 && data[index - map.Width] == 0)
                {
                    stack.Add(index - map.Width);
                    data[index - map.Width] = area;
                    stackSize++;
                }
                if (y < map.Height - 1 && data[index + map.Width] == 0)
                {
                    stack.Add(index + map.Width);
                    data[index + map.Width] = area;
                    stackSize++;
                }
            }
        }
        /// <summary>
        /// This grows the same way as CreateCompartment, except that a neighbour is taken only if
        /// its label equals the label of the tile being expanded.
        /// </summary>
        private static void CreateCompartmentWithCheck(ref int[] data, int index, int area, int size, Expression map)
        {
            List<int> stack = new List<int>();
            int stackSize = 1;

            stack.Add(index);
            data[index] = area;

            int iCompartment = 0;
            while (stackSize < size && stack.Count > iCompartment)
            {
                index = stack[iCompartment++];

                int x = index % map.Width;
                int y = index / map.Width;
                if (x > 0 && data[index - 1] == 0 && map.Symbols[index].Label == map.Symbols[index-1].Label)
                {
                    stack.Add(index - 1);
                    data[index - 1] = area;
                    stackSize++;
                }
                if (x < map.Width - 1 && data[index + 1] == 0 && map.Symbols[index].Label == map.Symbols[index + 1].Label)
                {
                    stack.Add(index + 1);
                    data[index + 1] = area;
                    stackSize++;
                }
                if (y > 0 && data[index - map.Width] == 0 && map.Symbols[index].Label == map.Symbols[index - map.Width].Label)
                {
                    stack.Add(index - map.Width);
                    data[index - map.Width] = area;
                    stackSize++;
                }
                if (y < map.Height - 1 && data[index + map.Width] == 0 && map.Symbols[index].Label == map.Symbols[index + map.Width].Label)
                {
                    stack.Add(index + map.Width);
                    data[index + map.Width] = area;
                    stackSize++;
                }
            }
        }

        /// <summary>
        /// For each pair of touching compartments, a tile of the lower-numbered one is tagged with
        /// "start" = lower id and "end" = higher id. AnalyzeTileMap turns those tags into graph
        /// edges.
        /// </summary>
        public static Expression ConnectCompartments(Expression map)
        {
            int numCompartments = 0;
            List<int> tileIndex = new List<int>();
            // tileIndex[c] records where to begin searching for compartment c's next untagged
            // tile. Slot 0 stands for tiles with no compartment.
            tileIndex.Add(0);

            for (int i = 0; i < map.Symbols.Count; i++)
            {
                int compartment = map.Symbols[i].GetMemberValue<int>("index", 0);
                // numCompartments is the highest index plus one, so ids can be used directly as
                // positions in the matrix.
                numCompartments = Math.Max(numCompartments, compartment + 1);

                while (compartment >= tileIndex.Count) tileIndex.Add(0);
                if (tileIndex[compartment] == 0)
                    tileIndex[compartment] = i;
            }

            // The adjacency matrix stores each touching pair once, in column = smaller id and row
            // = larger id.
            byte[] edges = new byte[numCompartments * numCompartments];
            for (int i = 0; i < map.Symbols.Count; i++)
            {
                int x = i % map.Width;
                int y = i / map.Width;
                int curIndex = map.Symbols[i].GetMemberValue<int>("index", 0);
                
                // Only the left and upper neighbours are checked, which is enough to see every
                // adjacent pair once. Tiles with index 0 are ignored.
                if (x > 0)
                {
                    int leftIndex = map.Symbols[i - 1].GetMemberValue<int>("index", 0);
                    if (curIndex > 0 && leftIndex > 0 && curIndex != leftIndex)
                    {
                        if (curIndex > leftIndex)
                            edges[leftIndex + curIndex * numCompartments] = 1;
                        else
                            edges[curIndex + leftIndex * numCompartments] = 1;
                    }
                }
                if (y > 0)
                {
                    int upperIndex = map.Symbols[i - map.Width].GetMemberValue<int>("index", 0);
                    if (curIndex > 0 && upperIndex > 0 && curIndex != upperIndex)
                    {
                        if (curIndex > upperIndex)
                            edges[upperIndex + curIndex * numCompartments] = 1;
                        else
                            edges[curIndex + upperIndex * numCompartments] = 1;
                    }
                }
            }

            int changes = 0;
            // Rows and columns start at 1, because id 0 means no compartment.
            for (int y = 1; y < numCompartments; y++)
            {
                for (int x = 1; x < numCompartments; x++)
                {
                    if (edges[x + y * numCompartments] > 0)
                    {
                        // The first tile of compartment x without a start tag is chosen in scan
                        // order, whether or not it actually touches compartment y. If compartment
                        // x has no such tile left, this pair gets no tag.
                        for (int i = tileIndex[x]; i < map.Symbols.Count; i++)
                        {
                            if (map.Symbols[i].GetMemberValue<int>("index", 0) == x && map.Symbols[i].GetMemberValue<int>("start", 0) < 1)
                            {
                                map.Symbols[i].SetMember("start", x);
                                map.Symbols[i].SetMember("end", y);
                                // The search start moves past the tagged tile, so that the next
                                // neighbour of x is tagged on a different tile.
                                tileIndex[x] = i + 1;
                                changes++;
                                break;
                            }
                        }
                    }
                }
            }

            map.Context.Results.Add(changes + " tile(s) changed.");
            return map;
        }

        /// <summary>
        /// Keeps only the first symbol on each position in a tile map and removes any containers.
        /// </summary>
        /// <param name="grid"></param>
        /// <returns></returns>
        public static Expression KeepTopOfStack(Expression grid)
        {
            // Every tile's container chain is dropped in place, leaving only the top symbol at
            // each position.
            for (int i = 0; i < grid.Symbols.Count; i++)            
                grid.Symbols[i].Container = null;
            
            return grid;
        }
    }
}
