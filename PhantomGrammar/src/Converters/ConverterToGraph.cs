/*
 * Converts string, tile-map and Voronoi expressions into graph expressions, and turns a tile map
 * into a Voronoi diagram. Each instruction-style method reads its arguments from a parameter list.
 * When the arguments do not parse, it records a syntax error in the expression's context and
 * returns the input unchanged. The string and Voronoi conversions retype and extend the given
 * expression in place. The tile-map conversions build new expressions. ConvertTileMapToVoronoi
 * rewrites its parameter list into the argument order of DefaultConstructions.CreateVoronoiGraph,
 * then labels the diagram's centroids from the tiles beneath them.
 */
using System;
using System.Collections.Generic;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Utils;
using PhantomGrammar.Voronoi;
using Phantom.Utils;
using Microsoft.Xna.Framework;

namespace PhantomGrammar.Converters
{
    public static class ConverterToGraph
    {
        /// <summary>
        /// Requires exactly one string parameter. A Graph is returned unchanged. Any other type is
        /// chained in sequence by ConvertStringToGraph, which receives the same list and checks it
        /// again.
        /// </summary>
        public static Expression ConvertToLinearGraph(Expression expression, List<object> parameters)
        {
            string defaultEdge = "";
            if (parameters.Count != 1 || !Instruction.ParamToString(parameters[0], ref defaultEdge))
            {
                expression.Context.Errors.Add("Syntax Error: use ConvertToLinearGraph(string defaultEdge).");
                return expression;
            }

            switch (expression.Type)
            {
                case ExpressionType.Graph:
                    break;
                default:
                    return ConvertStringToGraph(expression, parameters);
            }
           
            return expression;
        }

        private static Expression ConvertStringToGraph(Expression expression, List<object> parameters)
        {
            string defaultEdge = "";
            if (parameters.Count != 1 || !Instruction.ParamToString(parameters[0], ref defaultEdge))
            {
                expression.Context.Errors.Add("Syntax Error: use ConvertStringToGraph(string defaultEdge).");
                return expression;
            }

            // Count is read once, before any edge is created, so only the symbols present on entry
            // are chained. n symbols yield n - 1 edges in list order: A B C gives A→B and B→C. An
            // empty or one-symbol expression gets no edges but is still retyped as Graph.
            int count = expression.Symbols.Count;

            for (int i = 1; i < count; i++)
            {
                Symbol s = new Symbol(expression, defaultEdge, true);
                s.Start = expression.Symbols[i - 1];
                s.End = expression.Symbols[i];
            }

            expression.Type = ExpressionType.Graph;
            return expression;
        }

        public static Expression ConvertTileMapToGraph(Expression expression, List<object> parameters)
        {
            string defaultEdge = "";
            if (parameters.Count != 1 || !Instruction.ParamToString(parameters[0], ref defaultEdge))
            {
                expression.Context.Errors.Add("Syntax Error: use ConvertTileMapToGraph(string defaultEdge).");
                return expression;
            }

            // Input that is not a tile map is returned as is, with no error recorded.
            if (expression.Type != ExpressionType.TileMap)
            {
                return expression;
            }

            Expression graph = new Expression(expression.Context, ExpressionType.Graph);

            // Tiles are read row-major (x + y * Width) but cloned with x outer and y inner. The
            // node for tile (x, y) therefore lands at graph index x * Height + y, the formula both
            // edge loops use. Nodes are spaced 60 units apart and centred on the origin: Width 3
            // gives X values of -60, 0 and 60.
            for (int x = 0; x < expression.Width; x++)
            {
                for (int y = 0; y < expression.Height; y++)
                {
                    Symbol s = expression.Symbols[x + y * expression.Width].Clone(graph);
                    s.Vertices[0].X = x * 60 - (expression.Width - 1) * 30;
                    s.Vertices[0].Y = y * 60 - (expression.Height - 1) * 30;
                }
            }

            // Horizontal neighbours: each node is joined to the one on its left, giving (Width -
            // 1) * Height bidirectional edges.
            for (int x = 1; x < expression.Width; x++)
            {
                for (int y = 0; y < expression.Height; y++)
                {
                    Symbol edge = new Symbol(graph, defaultEdge, true);
                    edge.Start = graph.Symbols[(x - 1) * expression.Height + y];
                    edge.End = graph.Symbols[x * expression.Height + y];
                    edge.Type = SymbolType.BidirectionalEdge;
                }
            }

            // Vertical neighbours add Width * (Height - 1) edges. A 3 by 2 map ends with 6 nodes
            // and 4 + 3 = 7 edges.
            for (int x = 0; x < expression.Width; x++)
            {
                for (int y = 1; y < expression.Height; y++)
                {
                    Symbol edge = new Symbol(graph, defaultEdge, true);
                    edge.Start = graph.Symbols[x * expression.Height + (y - 1)];
                    edge.End = graph.Symbols[x * expression.Height + y];
                    edge.Type = SymbolType.BidirectionalEdge;
                }
            }

            return graph;
        }

        /// <summary>
        /// Converts a Voronoi expression in place into a Graph. The alphabet supplies the label for
        /// the containment edges added for nodes that list children.
        /// </summary>
        public static Expression ConvertVoronoi(Expression expression, Expression alphabet)
        {
            if (expression.Type != ExpressionType.Voronoi)
            {
                return expression;
            }

            // Shifts every node by half the diagram size so positions are centred on the origin.
            // With width 100, X = 0 moves to -50 and X = 100 to 50. Edges are not moved.
            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                if (!expression.Symbols[i].IsEdge())
                {
                    expression.Symbols[i].Vertices[0].X -= 0.5f * expression.Width;
                    expression.Symbols[i].Vertices[0].Y -= 0.5f * expression.Height;
                }
            }

            expression.Type = ExpressionType.Graph;

            // Checks whether any node has a children list; the alphabet search and expansion below
            // run only when one does.
            bool containment = false;

            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                if (!expression.Symbols[i].IsEdge() && expression.Symbols[i].GetMemberValue<List<object>>("children", null) != null)
                {
                    containment = true;
                    break;
                }
            }

            if (containment)
            {
                Symbol edge = null;

                // Takes the first edge in the alphabet, but the first edge typed ContainmentEdge
                // replaces it and ends the search.
                for (int i = 0; i < alphabet.Symbols.Count; i++)
                {
                    if (alphabet.Symbols[i].IsEdge() && edge == null)
                    {
                        edge = alphabet.Symbols[i];
                    }

                    if (alphabet.Symbols[i].IsEdge() && alphabet.Symbols[i].Type == SymbolType.ContainmentEdge)
                    {
                        edge = alphabet.Symbols[i];
                        break;
                    }
                }

                for (int i = 0; i < expression.Symbols.Count; i++)
                {
                    if (!expression.Symbols[i].IsEdge())
                    {
                        List<object> children = expression.Symbols[i].GetMemberValue<List<object>>("children", null);

                        if (children != null)
                        {
                            // Each string child becomes a new node, linked from the parent by a
                            // ContainmentEdge that carries the chosen label. Entries that are not
                            // strings are skipped.
                            for (int j = 0; j < children.Count; j++)
                            {
                                string child = children[j] as string;

                                if (child != null)
                                {
                                    Symbol newSymbol = new Symbol(expression, child, false);
                                    newSymbol.ParentExpression = expression;

                                    Symbol newEdge = new Symbol(expression, edge.Label, false);
                                    newEdge.ParentExpression = expression;
                                    newEdge.Type = SymbolType.ContainmentEdge;
                                    newEdge.Start = expression.Symbols[i];
                                    newEdge.End = newSymbol;
                                }
                            }

                            // The children member is dropped once it has been expanded, even when
                            // none of its entries was a string.
                            expression.Symbols[i].RemoveMember("children");
                        }
                    }
                }
            }

            return expression;
        }

        /// <summary>
        /// Takes count, relax and scale. Builds a Voronoi diagram scale times the tile map's size,
        /// then labels each of its first count symbols from the tile under it.
        /// </summary>
        public static Expression ConvertTileMapToVoronoi(Expression tileMap, List<object> parameters)
        {
            int count = 0;
            int relax = 0;
            int scale = 0;

            if (parameters.Count != 3 || !Instruction.ParamToInt(parameters[0], ref count) || !Instruction.ParamToInt(parameters[1], ref relax) || !Instruction.ParamToInt(parameters[2], ref scale))
            {
                tileMap.Context.Errors.Add("Syntax Error: use ConvertTileMapToVoronoi(int count, int relax, int scale).");
                return tileMap;
            }

            if (tileMap.Type != ExpressionType.TileMap)
            {
                return tileMap;
            }

            // The caller's list is rewritten in place into the order passed to CreateVoronoiGraph.
            // [count, relax, scale] becomes ["undefined", "edge", count, Width * scale, Height *
            // scale, relax].
            parameters.RemoveAt(2);
            parameters.Insert(0, "undefined");
            parameters.Insert(1, "edge");
            parameters.Insert(3, tileMap.Width * scale);
            parameters.Insert(4, tileMap.Height * scale);
            Expression voronoi = DefaultConstructions.CreateVoronoiGraph(tileMap.Context, parameters);

            // The first count symbols are treated as centroids. Flooring position / scale gives
            // their tile: with scale 10, (37.5, 12) gives tile (3, 1), at index 3 + 1 * Width.
            for (int i = 0; i < count; i++)
            {
                Symbol centroid = voronoi.Symbols[i];
                float x = centroid.Vertices[0].X;
                float y = centroid.Vertices[0].Y;

                x = (float)Math.Floor(x / scale);
                y = (float)Math.Floor(y / scale);

                int j = (int)(x + y * tileMap.Width);
                centroid.TransformInto(tileMap.Symbols[j], true);
            }

            return voronoi;
        }
    }
}
