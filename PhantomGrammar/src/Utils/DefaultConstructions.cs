/*
 * Static factories that build starting expressions (strings, tile maps and several graph layouts)
 * from a list of script parameters. Each first checks the parameter count and types with the
 * Instruction.ParamTo helpers. On a mismatch it adds a syntax error to context.Errors and, except
 * for CreateVoronoiGraph, carries on with the defaults or whatever was parsed. The graph builders
 * create all node symbols first and then the edges. Edges find their ends by index into
 * expression.Symbols, so they rely on symbols being appended in creation order. CreateVoronoiGraph
 * reuses CreateDelaunayTriangles and retypes the result.
 */
using System;
using System.Collections.Generic;
using PhantomGrammar.GrammarCore;
using Microsoft.Xna.Framework;
using PhantomGrammar.Renderers;
using PhantomGrammar.Editors;
using PhantomGrammar.Voronoi;

namespace PhantomGrammar.Utils
{
    public static class DefaultConstructions
    {
        public static Expression CreateString(GenerationModule context, List<object> parameters)
        {
            string str = "";
            if (parameters.Count != 1 || !Instruction.ParamToString(parameters[0], ref str))
            {
                context.Errors.Add("Syntax Error: use CreateString(string description).");
            }
            // The content is the type prefix followed by the raw text, empty if parsing failed.
            return new Expression(context, Expression.TypeString(ExpressionType.String) +  str);
        }

        public static Expression CreateTileMap(GenerationModule context, List<object> parameters)
        {
            int width = 1, height = 1;
            string tile = "undefined";
            if (parameters.Count != 3 || !Instruction.ParamToInt(parameters[0], ref width) || !Instruction.ParamToInt(parameters[1], ref height) || !Instruction.ParamToString(parameters[2], ref tile))
            {
               context.Errors.Add("Syntax Error: use CreateTileMap(int width = 1, int height = 1, string tile = \"undefined\").");
            }
            // Encoded as "width height tile" after the type prefix. After an error it falls back
            // to 1, 1 and "undefined".
            return new Expression(context, Expression.TypeString(ExpressionType.TileMap) + width + " " + height + " " + tile);
        }

        public static Expression CreateLinearGraph(GenerationModule context, List<object> parameters)
        {
            string nodeStr = "";
            string edgeStr = "";
            int nodeCount = 0;
            if (parameters.Count != 3 || !Instruction.ParamToString(parameters[0], ref nodeStr) || !Instruction.ParamToString(parameters[1], ref edgeStr) || !Instruction.ParamToInt(parameters[2], ref nodeCount))
            {
               context.Errors.Add("Syntax Error: use CreateLinearGraph(string node, string edge, int nodeCount).");
            }

            var expression = new Expression(context, ExpressionType.Graph);
            for (int i = 0; i < nodeCount; i++)
            {
                var s = new Symbol(expression, nodeStr, true);
                // Nodes are spaced 60 apart and centred on x = 0; for 3 nodes, x is -60, 0 and 60.
                s.Vertices[0].X = 60*i - (nodeCount - 1) * 30;
                s.Vertices[0].Y = 0;
            }

            // Directed edges join node i-1 to node i. With fewer than two nodes there are none.
            for (int i = 1; i < nodeCount; i++)
            {
                var s = new Symbol(expression, edgeStr, true);
                s.Start = expression.Symbols[i-1];
                s.End   = expression.Symbols[i];
                s.Type = SymbolType.Edge;
            }

            return expression;
        }

        public static Expression CreateTree(GenerationModule context, List<object> parameters)
        {
            string nodeStr = "";
            string edgeStr = "";
            int nodeCount = 0, branches = 0;
            if (parameters.Count != 4 || !Instruction.ParamToString(parameters[0], ref nodeStr) || !Instruction.ParamToString(parameters[1], ref edgeStr) || !Instruction.ParamToInt(parameters[2], ref nodeCount) || !Instruction.ParamToInt(parameters[3], ref branches))
            {
               context.Errors.Add("Syntax Error: use CreateTree(string node, string edge, int nodeCount, int branchesPerNode).");
            }

            var expression = new Expression(context, ExpressionType.Graph);
            var r = 0;
            var c = 0;
            // Level r (x = 60*r) holds branches^r nodes stacked down y by 60, so the tree grows to
            // the right. With branches 2 the levels hold 1, 2 and 4 nodes.
            for (int i = 0; i < nodeCount; i++)
            {
                var s = new Symbol(expression, nodeStr, true);
                s.Vertices[0].X = 60*r;
                s.Vertices[0].Y = 60*c;
                c++;
                if (c >= Math.Pow(branches, r))
                {
                    c = 0;
                    r++;
                }
            }

            r = 1;
            c = 0;
            int firstParent = 0;
            // Each node's parent is firstParent + c/branches, where c counts nodes on the current
            // level. When a level fills, firstParent moves past the previous level. Trace for
            // branches 2: nodes 1 and 2 get parent 0; nodes 3–6 get parents 1, 1, 2 and 2. With
            // branches of 0 no edges are made.
            for (int i = 1; i < nodeCount && branches > 0; i++)
            {
                var s = new Symbol(expression, edgeStr, true);
                var parent = firstParent + c / branches;
                s.Start = expression.Symbols[parent];
                s.End   = expression.Symbols[i];
                s.Type = SymbolType.Edge;
                c++;
                if (c >= Math.Pow(branches, r))
                {
                    c = 0;
                    // Skips the branches^(r-1) parents of the level just finished.
                    firstParent += (int)(Math.Pow(branches, r - 1));
                    r++;
                }
            }

            return expression;
        }

        public static Expression CreateGraphGrid(GenerationModule context, List<object> parameters)
        {
            string nodeStr = "";
            string edgeStr = "";
            int width = 0, height = 0;
            if (parameters.Count != 4 || !Instruction.ParamToString(parameters[0], ref nodeStr) || !Instruction.ParamToString(parameters[1], ref edgeStr) || !Instruction.ParamToInt(parameters[2], ref width) || !Instruction.ParamToInt(parameters[3], ref height))
            {
               context.Errors.Add("Syntax Error: use CreateGraphGrid(string node, string edge, int width, int height).");
            }

            var expression = new Expression(context, ExpressionType.Graph);
            // Row-major order: the node at column w, row h is Symbols[w + h*width]. The grid is
            // centred on the origin with spacing 60.
            for (int h = 0; h < height; h++)
                for (int w = 0; w < width; w++)
                {
                    var s = new Symbol(expression, nodeStr, true);
                    s.Vertices[0].X = 60 * w - (width - 1) * 30;
                    s.Vertices[0].Y = 60 * h - (height - 1) * 30;
                }

            // Horizontal links come first, then vertical ones. A 3×2 grid gives (0,1), (1,2),
            // (3,4), (4,5), then (0,3), (1,4), (2,5).
            for (int h = 0; h < height; h++)
                for (int w = 1; w < width; w++)
                {
                    var s = new Symbol(expression, edgeStr, true);
                    s.Start = expression.Symbols[w - 1 + h*width];
                    s.End   = expression.Symbols[w + h*width];
                    s.Type = SymbolType.BidirectionalEdge;
                }

            for (int h = 1; h < height; h++)
                for (int w = 0; w < width; w++)
                {
                    var s = new Symbol(expression, edgeStr, true);
                    s.Start = expression.Symbols[w + (h - 1)*width];
                    s.End   = expression.Symbols[w + h*width];
                    s.Type = SymbolType.BidirectionalEdge;
                }

            return expression;
        }

        public static Expression CreateGraphHexGrid(GenerationModule context, List<object> parameters)
        {
            string nodeStr = "";
            string edgeStr = "";
            int width = 0, height = 0;
            if (parameters.Count != 4 || !Instruction.ParamToString(parameters[0], ref nodeStr) || !Instruction.ParamToString(parameters[1], ref edgeStr) || !Instruction.ParamToInt(parameters[2], ref width) || !Instruction.ParamToInt(parameters[3], ref height))
            {
               context.Errors.Add("Syntax Error: use CreateGraphHexGrid(string node, string edge, int width, int height).");
            }

            var expression = new Expression(context, ExpressionType.Graph);
            for (int h = 0; h < height; h++)
                for (int w = 0; w < width; w++)
                {
                    var s = new Symbol(expression, nodeStr, true);
                    // Odd rows are shifted 30 right and every row 15 left, so each node sits
                    // midway between two nodes of the row above.
                    s.Vertices[0].X = 60 * w - (width - 1) * 30 + (h % 2) * 30 - 15;
                    // A row spacing of 52 is close to 60·√3/2, so neighbours are about equally far
                    // apart.
                    s.Vertices[0].Y = 52 * h - (height - 1) * 26;
                }

            for (int h = 0; h < height; h++)
                for (int w = 1; w < width; w++)
                {
                    var s = new Symbol(expression, edgeStr, true);
                    s.Start = expression.Symbols[w - 1 + h*width];
                    s.End   = expression.Symbols[w + h*width];
                    s.Type = SymbolType.BidirectionalEdge;
                }

            for (int h = 1; h < height; h++)
                for (int w = 0; w < width; w++)
                {
                    var s = new Symbol(expression, edgeStr, true);
                    s.Start = expression.Symbols[w + (h - 1)*width];
                    s.End   = expression.Symbols[w + h * width];
                    s.Type = SymbolType.BidirectionalEdge;

                    // In an odd row, node w also links to node w+1 of the row above. Together with
                    // the vertical edge, that covers both of its upper neighbours.
                    if ((h % 2) == 1 && w < width - 1)
                    {
                        s = new Symbol(expression, edgeStr, true);
                        s.Start = expression.Symbols[w + (h - 1) * width + 1];
                        s.End = expression.Symbols[w + h * width];
                        s.Type = SymbolType.BidirectionalEdge;
                    }
                    // In an even row, node w also links to node w-1 of the odd row above, for the
                    // same reason.
                    if ((h % 2) == 0 && w > 0)
                    {
                        s = new Symbol(expression, edgeStr, true);
                        s.Start = expression.Symbols[w + (h - 1) * width - 1];
                        s.End = expression.Symbols[w + h * width];
                        s.Type = SymbolType.BidirectionalEdge;
                    }
                }

            return expression;
        }

        public static Expression CreateDelaunayTriangles(GenerationModule context, List<object> parameters, bool move)
        {
            string nodeStr = "";
            string edgeStr = "";
            int nodeCount = 0, width = 0, height = 0, relax = 0;
            if (parameters.Count != 6 || !Instruction.ParamToString(parameters[0], ref nodeStr) || !Instruction.ParamToString(parameters[1], ref edgeStr) 
                || !Instruction.ParamToInt(parameters[2], ref nodeCount) || !Instruction.ParamToInt(parameters[3], ref width) || !Instruction.ParamToInt(parameters[4], ref height) || !Instruction.ParamToInt(parameters[5], ref relax))
            {
               context.Errors.Add("Syntax Error: use CreateDelaunayTriangles(string node, string edge, int nodeCount, int width, int height, int relax).");
            }

            var vertices = new List<Vertex>();
            for(int i = 0; i < nodeCount; i++)
            {
                // Sites are drawn uniformly in [0,width)×[0,height) from the context's random
                // source.
                vertices.Add(new Vertex((context.Random.NextDouble())*width, (context.Random.NextDouble())*height));
            }
            var expression = new Expression(context, ExpressionType.Graph);
            expression.Voronoi = new VoronoiCore();
            expression.Voronoi.Compute(vertices, new Boundary(0, 0, width, height));

            // Relax runs relax times on the computed diagram before any symbols are made.
            for(int i = 0; i < relax; i++)
                expression.Voronoi.Relax();
                
            int index = 0;
            foreach(var v in expression.Voronoi.Cells)
            {
                var s = new Symbol(expression, nodeStr, true);
                s.Vertices[0] = v.Vertex.ToVector2();
                if(move)
                {
                    // With move set, nodes are shifted by half the area so the layout is centred
                    // on the origin.
                    s.Vertices[0].X -= width * .5f;
                    s.Vertices[0].Y -= height * .5f;
                }
                var averageDist = 0f;
                for(var p = 0; p < v.CellPoints.Count; p++)
                    averageDist += (v.CellPoints[p].ToVector2() - v.Vertex.ToVector2()).Length();
                averageDist /= v.CellPoints.Count;
                // cellSize is the floor of the mean distance from the site to its cell's corner
                // points.
                s.SetMember("cellSize", (float)Math.Floor(averageDist));
                // The cell's NodeIndex records its symbol index so that edges can look up their
                // end nodes.
                v.NodeIndex = index;
                index++;
            }

            foreach(var e in expression.Voronoi.Edges)
            {
                // Only edges with a Delaunay edge become graph edges. The others mark their
                // neighbouring cells as border.
                if(e.HasDelaunyEdge)
                {
                    var s = new Symbol(expression, edgeStr, true);
                    var dist = e.VertexA.ToVector2() - e.VertexB.ToVector2();
                    s.Start = expression.Symbols[e.LeftCell.NodeIndex];
                    s.End   = expression.Symbols[e.RightCell.NodeIndex];
                    s.Type = SymbolType.BidirectionalEdge;
                    // edgeWidth is the floor of the length of the shared Voronoi boundary, not of
                    // the distance between the two nodes.
                    s.SetMember("edgeWidth", (float)Math.Floor(dist.Length()));
                    s.SetMember("strength", 0f);
                    // Edge symbols continue the numbering after all the cell nodes.
                    e.NodeIndex = index;
                    index++;
                }else{
                    if(e.LeftCell != null)
                        expression.Symbols[e.LeftCell.NodeIndex].SetMember("border", true);
                    if(e.RightCell != null)
                        expression.Symbols[e.RightCell.NodeIndex].SetMember("border", true);
                }
            }

            return expression;
        }

        public static Expression CreateVoronoiGraph(GenerationModule context, List<object> parameters)
        {
            string nodeStr = "";
            string edgeStr = "";
            int nodeCount = 0, width = 0, height = 0, relax = 0;
            if (parameters.Count != 6 || !Instruction.ParamToString(parameters[0], ref nodeStr) || !Instruction.ParamToString(parameters[1], ref edgeStr) 
                || !Instruction.ParamToInt(parameters[2], ref nodeCount) || !Instruction.ParamToInt(parameters[3], ref width) || !Instruction.ParamToInt(parameters[4], ref height) || !Instruction.ParamToInt(parameters[5], ref relax))
            {
               context.Errors.Add("Syntax Error: use CreateVoronoiGraph(string node, string edge, int nodeCount, int width, int height, int relax).");
               // Unlike the other factories, a parameter error returns an empty Voronoi expression
               // instead of building anything.
               return new Expression(context, ExpressionType.Voronoi);
            }

            // move is false, so sites keep their 0..width and 0..height coordinates. Width and
            // Height are stored with the result.
            var expression = CreateDelaunayTriangles(context, parameters, false);
            expression.Type = ExpressionType.Voronoi;
            expression.Width = width;
            expression.Height = height;
            return expression;
        }
    }
}
