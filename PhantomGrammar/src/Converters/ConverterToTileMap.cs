/*
 * Produces TileMap expressions of a requested width and height from strings, graphs or Voronoi
 * diagrams. ConvertToTileMap parses four parameters and dispatches on the expression type. Strings
 * are reshaped in place. Graphs are rasterised into a new map: the bounds of the top-level nodes
 * are scaled into the grid, each node's shape is stamped onto tiles, and edges are optionally
 * traced. Voronoi diagrams are sampled at each tile centre to pick a centroid, with edge segments
 * optionally traced. Tiles take on symbols through TransformInto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PhantomGrammar.GrammarCore;
using Microsoft.Xna.Framework;
using PhantomGrammar.Voronoi;
using Phantom.Utils;

namespace PhantomGrammar.Converters
{
    public static class ConverterToTileMap
    {
        public static Expression ConvertToTileMap(Expression expression, List<object> parameters)
        {
            int width = 0;
            int height = 0;
            string defaultTile = "";
            bool edges = false;
            if (parameters.Count != 4 || !Instruction.ParamToInt(parameters[0], ref width) || !Instruction.ParamToInt(parameters[1], ref height) || 
                !Instruction.ParamToString(parameters[2], ref defaultTile) || !Instruction.ParamToBool(parameters[3], ref edges))
            {
                expression.Context.Errors.Add("Syntax Error: use ConvertToTileMap(int width, int height, string defaultTile, bool convertEdges).");
                return expression;
            }

            // Any other type, including an existing tile map, goes through the string path.
            switch (expression.Type)
            {
                case ExpressionType.Graph:
                    return GraphToTileGrid(expression, width, height, defaultTile, edges);
                case ExpressionType.Voronoi:
                    return VoronoiToTileGrid(expression, width, height, defaultTile, edges);
                default:
                    return StringToTileGrid(expression, width, height, defaultTile);
            }
        }

        private static Expression StringToTileGrid(Expression expression, int width, int height, string defaultTile)
        {
            // Width is assigned directly, so the existing symbols are read as rows of that width.
            // ChangeHeight then receives defaultTile for the change in row count.
            expression.Width = width;
            expression.Type = ExpressionType.TileMap;
            expression.ChangeHeight(height, defaultTile);
            return expression;
            
        }

        private static Expression GraphToTileGrid(Expression expression, int width, int height, string defaultTile, bool edges)
        {
            expression.CreateInputsAndOutputs();

            Rectangle bounds = GetBounds(expression);
            Expression tilemap = new Expression(expression.Context, ExpressionType.TileMap);
            tilemap.ChangeWidth(width, defaultTile);
            tilemap.ChangeHeight(height, defaultTile);
            // Width - 2 leaves a one-tile border on each side, matching the + 1 in every index
            // below. Bounds 200 wide on a 12-tile map give scaleX = 200 / 10 = 20. The floor of 1
            // keeps a tile from covering less than one unit.
            float scaleX = (float)bounds.Width / (width - 2);
            float scaleY = (float)bounds.Height / (height - 2);
            scaleX = Math.Max(scaleX, 1);
            scaleY = Math.Max(scaleY, 1);
            float minOffsetX = bounds.X * -1;
            float minOffsetY = bounds.Y * -1;

            // One scale for both axes keeps the layout's aspect ratio; taking the larger makes the
            // longer side fit.
            float scale = Math.Max(scaleX, scaleY);
            // Positions are shifted by half the bounds size, which maps a layout centred on the
            // origin into non-negative coordinates. With bounds 200 wide and scale 20, X = -100
            // maps to tile 0 / 20 + 1 = 1, and X = 99 maps to (int)(199 / 20) + 1 = 10.
            minOffsetX = 0.5f * bounds.Width;
            minOffsetY = 0.5f * bounds.Height;

            // Only top-level nodes are drawn here; contained nodes and edges are skipped. Nodes
            // are stamped in list order, and each sample writes the tile it falls in.
            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                Symbol symbol = expression.Symbols[i];

                if (symbol.Container == null && !symbol.IsEdge())
                {
                    float x = symbol.Vertices[0].X;
                    float y = symbol.Vertices[0].Y;
                    string shape = symbol.GetMemberValue<string>("shape", "circle").ToLower();

                    switch (shape)
                    {
                        case "square":
                            {
                                float size = symbol.GetMemberValue<float>("size", GenerationModule.DEFAULT_NODE_SIZE);
                                size *= 0.5f;

                                // Samples the square on a grid with step scale, starting at its
                                // corner. Each sample is offset, divided by scale, moved past the
                                // border and clamped, so points outside the map land on its outer
                                // tiles.
                                for (float a = x - size; a < x + size; a += scale)
                                {
                                    for (float b = y - size; b < y + size; b += scale)
                                    {
                                        int x2 = (int)((a + minOffsetX) / scale) + 1;
                                        int y2 = (int)((b + minOffsetY) / scale) + 1;

                                        x2 = Math.Min(Math.Max(0, x2), width - 1);
                                        y2 = Math.Min(Math.Max(0, y2), height - 1);

                                        tilemap.Symbols[x2 + y2 * width].TransformInto(symbol, true);
                                    }
                                }
                                break;
                            }
                        case "box":
                            {
                                // A box reads its own width and height members (40 when absent)
                                // instead of size.
                                float sizeX = symbol.GetMemberValue<float>("width", 40f);
                                sizeX *= 0.5f;
                                float sizeY = symbol.GetMemberValue<float>("height", 40f);
                                sizeY *= 0.5f;

                                for (float a = x - sizeX; a < x + sizeX; a += scale)
                                {
                                    for (float b = y - sizeY; b < y + sizeY; b += scale)
                                    {
                                        int x2 = (int)((a + minOffsetX) / scale) + 1;
                                        int y2 = (int)((b + minOffsetY) / scale) + 1;

                                        x2 = Math.Min(Math.Max(0, x2), width - 1);
                                        y2 = Math.Min(Math.Max(0, y2), height - 1);

                                        tilemap.Symbols[x2 + y2 * width].TransformInto(symbol, true);
                                    }
                                }
                                break;
                            }
                        case "circle":
                        default:
                            {
                                float size = symbol.GetMemberValue<float>("size", GenerationModule.DEFAULT_NODE_SIZE);
                                size *= 0.5f;

                                for (float a = x - size; a < x + size; a += scale)
                                {
                                    for (float b = y - size; b < y + size; b += scale)
                                    {
                                        float d = x - a;
                                        float e = y - b;

                                        // Keeps only samples strictly inside the radius. With size
                                        // 40 (radius 20) and scale 10, the corner sample at offset
                                        // (-20, -20) gives 800, which is not below 400, so it is
                                        // dropped.
                                        if (d * d + e * e < size * size)
                                        {
                                            int x2 = (int)((a + minOffsetX) / scale) + 1;
                                            int y2 = (int)((b + minOffsetY) / scale) + 1;

                                            x2 = Math.Min(Math.Max(0, x2), width - 1);
                                            y2 = Math.Min(Math.Max(0, y2), height - 1);

                                            tilemap.Symbols[x2 + y2 * width].TransformInto(symbol, true);
                                        }
                                    }
                                }
                                break;
                            }
                    }
                }
            }

            // An edge is traced only when both of its end nodes are top level.
            if (edges)
            {
                for (int i = 0; i < expression.Symbols.Count; i++)
                {
                    Symbol symbol = expression.Symbols[i];

                    if (symbol.IsEdge() && symbol.Start.Container == null && symbol.End.Container == null)
                    {
                        float x = expression.Symbols[i].Start.Vertices[0].X;
                        float y = expression.Symbols[i].Start.Vertices[0].Y;
                        float x2 = expression.Symbols[i].End.Vertices[0].X;
                        float y2 = expression.Symbols[i].End.Vertices[0].Y;
                        
                        // Each edge is cut into 100 equal steps, from just past the start to the
                        // end point inclusive. Only tiles still labelled defaultTile take the
                        // edge, so node tiles stamped above are kept.
                        int tileCount = 100;
                        int tileIndex = 0;
                        float stepX = (x2 - x) / tileCount;
                        float stepY = (y2 - y) / tileCount;

                        while (tileIndex < tileCount)
                        {
                            tileIndex++;

                            int x3 = (int)((x + minOffsetX + tileIndex * stepX) / scale) + 1;
                            int y3 = (int)((y + minOffsetY + tileIndex * stepY) / scale) + 1;

                            x3 = Math.Min(Math.Max(0, x3), width - 1);
                            y3 = Math.Min(Math.Max(0, y3), height - 1);

                            if (tilemap.Symbols[x3 + y3 * width].Label == defaultTile)
                            {
                                tilemap.Symbols[x3 + y3 * width].TransformInto(symbol, true);
                            }
                        }
                    }
                }
            }

            return tilemap;
        }

        /// <summary>
        /// The rectangle starts at (0, 0, 0, 0), so the result always contains the origin. Each
        /// top-level node widens it by a square of half its size member around its position.
        /// </summary>
        private static Rectangle GetBounds(Expression expression)
        {
            Rectangle rectangle = new Rectangle();

            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                if (!expression.Symbols[i].IsEdge() && expression.Symbols[i].Container == null)
                {
                    float x = expression.Symbols[i].Vertices[0].X;
                    float y = expression.Symbols[i].Vertices[0].Y;

                    float size = expression.Symbols[i].GetMemberValue<float>("size", GenerationModule.DEFAULT_NODE_SIZE);
                    size *= 0.5f;

                    // Right and bottom are read before X and Y change. The new width therefore
                    // runs from the new left edge to the farther of the old right edge and the
                    // node's right side. From empty bounds, a node at (50, 0) with size 40 gives X
                    // = 0 and Width = 70.
                    int right = rectangle.Right;
                    int bottom = rectangle.Bottom;

                    rectangle.X = (int)Math.Floor(Math.Min(x - size, rectangle.X));
                    rectangle.Width = (int)Math.Ceiling(Math.Max(x + size, right)) - rectangle.X;

                    rectangle.Y = (int)Math.Floor(Math.Min(y - size, rectangle.Y));
                    rectangle.Height = (int)Math.Ceiling(Math.Max(y + size, bottom)) - rectangle.Y;
                }
            }

            return rectangle;
        }

        /// <summary>
        /// Builds a new tile map by sampling the diagram at each tile centre, then optionally
        /// traces the Voronoi edge segments onto it.
        /// </summary>
        private static Expression VoronoiToTileGrid(Expression expression, int width, int height, string defaultTile, bool edges)
        {
            Expression tilemap = new Expression(expression.Context, ExpressionType.TileMap);
            tilemap.ChangeWidth(width, defaultTile);
            tilemap.ChangeHeight(height, defaultTile);

            // The larger ratio makes the whole diagram fit, and the offset centres the grid on it.
            // A 100 by 50 diagram on a 10 by 10 map gives scale = max(10, 5) = 10, offsetX = 0 and
            // offsetY = (50 - 100) * 0.5 = -25.
            float scale = Math.Max((float)expression.Width / width, (float)expression.Height / height);
            float offsetX = (expression.Width - scale * width) * 0.5f;
            float offsetY = (expression.Height - scale * height) * 0.5f;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // This is the tile centre in diagram coordinates. Centres outside the diagram
                    // leave the tile at defaultTile. In the example above, rows 0, 1, 7, 8 and 9
                    // have centre Y values of -20, -10, 50, 60 and 70, so they stay at the
                    // default.
                    Vector2 position = new Vector2((x + 0.5f) * scale + offsetX, (y + 0.5f) * scale + offsetY);

                    if (position.X >= 0 && position.X < expression.Width && position.Y >= 0 && position.Y < expression.Height)
                    {
                        int centroidIndex = expression.MatchPosition(position);

                        // The tile is transformed into the centroid symbol whose index
                        // MatchPosition returns for this centre.
                        tilemap.Symbols[x + y * tilemap.Width].TransformInto(expression.Symbols[centroidIndex], false);
                    }
                }
            }

            // The edge tracing below reads expression.Voronoi, so it is rebuilt first when absent.
            if (expression.Voronoi == null)
            {
                expression.RecreateVoronoi();
            }

            if (edges)
            {
                for (int i = 0; i < expression.Symbols.Count; i++)
                {
                    Symbol symbol = expression.Symbols[i];

                    if (symbol.IsEdge())
                    {
                        // The Voronoi edge found for this symbol's index gives the segment's end
                        // points in diagram coordinates. They map back to tiles by subtracting the
                        // offset and dividing by scale, with no border term.
                        VoronoiEdge edge = expression.Voronoi.FindEdge(symbol.Index);
                        float x = (float)edge.VertexA.X;
                        float y = (float)edge.VertexA.Y;
                        float x2 = (float)edge.VertexB.X;
                        float y2 = (float)edge.VertexB.Y;
                        
                        int tileCount = 100;
                        int tileIndex = 0;
                        float stepX = (x2 - x) / tileCount;
                        float stepY = (y2 - y) / tileCount;
                        int prevIndex = -1;

                        while (tileIndex < tileCount)
                        {
                            // Each step visits two cells: the new X with the previous step's Y,
                            // then the new X with the new Y. A diagonal move between steps is thus
                            // filled with a corner tile, keeping the traced line joined through
                            // shared tile sides.
                            tileIndex++;

                            // first 1/2th
                            int x3 = (int)((x - offsetX + tileIndex * stepX) / scale);
                            int y3 = (int)((y - offsetY + (tileIndex - 1) * stepY) / scale);

                            x3 = Math.Min(Math.Max(0, x3), width - 1);
                            y3 = Math.Min(Math.Max(0, y3), height - 1);

                            int index = x3 + y3 * width;

                            // prevIndex skips the cell just written, which consecutive samples
                            // often hit again. A tile already labelled like this edge has its
                            // members cleared instead of being transformed again.
                            if (prevIndex != index)
                            {
                                if (tilemap.Symbols[index].Label != symbol.Label)
                                {
                                    tilemap.Symbols[index].TransformInto(symbol, true);
                                }
                                else
                                {
                                    tilemap.Symbols[index].Members.Clear();
                                }

                                prevIndex = index;
                            }

                            y3 = (int)((y - offsetY + tileIndex * stepY) / scale);

                            y3 = Math.Min(Math.Max(0, y3), height - 1);

                            index = x3 + y3 * width;

                            if (prevIndex != index)
                            {
                                if (tilemap.Symbols[index].Label != symbol.Label)
                                {
                                    tilemap.Symbols[index].TransformInto(symbol, true);
                                }
                                else
                                {
                                    tilemap.Symbols[index].Members.Clear();
                                }

                                prevIndex = index;
                            }
                        }
                    }
                }
            }

            // Every tile ends typed as Tile, including those left at defaultTile and those written
            // by edges.
            for (int i = 0; i < tilemap.Symbols.Count; i++)
            {
                tilemap.Symbols[i].Type = SymbolType.Tile;
            }

            return tilemap;
        }
    }
}
