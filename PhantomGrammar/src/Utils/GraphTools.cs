/*
 * Graph instructions over an Expression's symbols, where nodes are the non-edge symbols and edges
 * link them through Start and End. The instructions that take a parameter list check it first; if
 * it does not fit, they add a syntax error to the graph context and return. Most methods refresh
 * the Inputs and Outputs lists before walking them. GetNeighbors treats an edge as a link in both
 * directions, and Reachable and GetDistances run breadth-first searches over it. GetDistances also
 * renumbers Index, which MarkPath and AddDistance use to read the distance array.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammar.Utils
{
    /// <summary>
    /// Instructions on graphs. Distances and paths follow edges in both directions.
    /// </summary>
    public static class GraphTools
    {
        /// <summary>
        /// ConnectNeighbors(string edge, float distance): connects every two nodes closer than distance that are not connected yet.
        /// </summary>
        public static void ConnectNeighbors(Expression graph, List<object> parameters)
        {
            string edge = "";
            float distance = 0;
            // The list must hold exactly a string and then a float, and each converter returns
            // false when its value does not fit.
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref edge) || !Instruction.ParamToFloat(parameters[1], ref distance))
            {
                graph.Context.Errors.Add("Syntax Error: use ConnectNeighbors(string edge, float distance).");
                return;
            }
            // Inputs and Outputs are rebuilt here so that the GetNeighbors check below sees the
            // edges that already exist.
            graph.CreateInputsAndOutputs();
            // The count is fixed before the loop, so each unordered pair among the original
            // symbols is visited exactly once, and one call never links the same pair twice.
            int count = graph.Symbols.Count;
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    Symbol a = graph.Symbols[i];
                    Symbol b = graph.Symbols[j];
                    // Only the first vertex of each node is measured, and the test is strict, so a
                    // distance of 0 connects nothing.
                    if (!a.IsEdge() && !b.IsEdge() && Vector2.Distance(a.Vertices[0], b.Vertices[0]) < distance && !GetNeighbors(a).Contains(b))
                    {
                        Symbol s = new Symbol(graph, edge, true);
                        s.Start = a;
                        s.End = b;
                        s.Type = SymbolType.BidirectionalEdge;
                    }
                }
            }
            // Rebuilds the lists again so that the new edges appear in Inputs and Outputs for
            // later instructions.
            graph.CreateInputsAndOutputs();
        }

        /// <summary>
        /// LockBehind(string lock, string member): sets member to true on every node reachable (along outputs) from a node matching lock.
        /// </summary>
        public static void LockBehind(Expression graph, List<object> parameters)
        {
            string lockNode = "";
            string member = "";
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref lockNode) || !Instruction.ParamToString(parameters[1], ref member))
            {
                graph.Context.Errors.Add("Syntax Error: use LockBehind(string lock, string member).");
                return;
            }
            graph.CreateInputsAndOutputs();
            // A symbol with no expression, used only as the pattern for CompareTo.
            Symbol pattern = new Symbol(null, lockNode, true);
            List<Symbol> open = new List<Symbol>();
            for (int i = 0; i < graph.Symbols.Count; i++)
            {
                if (!graph.Symbols[i].IsEdge() && graph.Symbols[i].CompareTo(pattern, false))
                {
                    open.Add(graph.Symbols[i]);
                }
            }
            HashSet<Symbol> locked = new HashSet<Symbol>();
            // Depth-first walk using open as a stack. It follows only Outputs, and locked keeps
            // cycles from looping. With lock A and edges A→B→C, B and C get the member, but A gets
            // it only if some path leads back to it.
            while (open.Count > 0)
            {
                Symbol node = open[open.Count - 1];
                open.RemoveAt(open.Count - 1);
                for (int i = 0; i < node.Outputs.Count; i++)
                {
                    if (node.Outputs[i].End != null && locked.Add(node.Outputs[i].End))
                    {
                        node.Outputs[i].End.SetMember(member, true);
                        open.Add(node.Outputs[i].End);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the largest connected part of the graph.
        /// </summary>
        public static void KeepLargest(Expression graph)
        {
            graph.CreateInputsAndOutputs();
            HashSet<Symbol> largest = new HashSet<Symbol>();
            HashSet<Symbol> seen = new HashSet<Symbol>();
            // Each component is searched once because seen grows by its members. The test is
            // strict, so when two components are the same size the first one found is kept. An
            // empty graph removes nothing.
            for (int i = 0; i < graph.Symbols.Count; i++)
            {
                if (!graph.Symbols[i].IsEdge() && !seen.Contains(graph.Symbols[i]))
                {
                    HashSet<Symbol> part = new HashSet<Symbol>(Reachable(graph.Symbols[i]));
                    seen.UnionWith(part);
                    if (part.Count > largest.Count)
                    {
                        largest = part;
                    }
                }
            }
            // Runs backwards so that RemoveAt does not shift the positions still to be visited.
            // Removed nodes get Index -1 before the edges are cleaned up.
            for (int i = graph.Symbols.Count - 1; i >= 0; i--)
            {
                if (!graph.Symbols[i].IsEdge() && !largest.Contains(graph.Symbols[i]))
                {
                    graph.Symbols[i].Index = -1;
                    graph.Symbols.RemoveAt(i);
                }
            }
            graph.RemoveBrokenEdges();
            // Indices are renumbered after the removals so they match the new positions in
            // Symbols.
            graph.SetIndices();
            graph.CreateInputsAndOutputs();
        }

        /// <summary>
        /// AddDistanceFrom(string start, string member = "distance"): the number of edges from the nearest node matching start.
        /// </summary>
        public static void AddDistanceFrom(Expression graph, List<object> parameters)
        {
            AddDistance(graph, parameters, false);
        }

        /// <summary>
        /// AddNormalizedDistanceFrom(string start, string member = "distance"): as AddDistanceFrom, divided by the largest distance.
        /// </summary>
        public static void AddNormalizedDistanceFrom(Expression graph, List<object> parameters)
        {
            AddDistance(graph, parameters, true);
        }

        private static void AddDistance(Expression graph, List<object> parameters, bool normalized)
        {
            string start = "";
            string member = "distance";
            // Takes one or two parameters, and the member name defaults to "distance".
            if (parameters.Count < 1 || parameters.Count > 2 || !Instruction.ParamToString(parameters[0], ref start) || (parameters.Count == 2 && !Instruction.ParamToString(parameters[1], ref member)))
            {
                graph.Context.Errors.Add("Syntax Error: use AddDistanceFrom(string start, string member = \"distance\").");
                return;
            }
            int[] distances = GetDistances(graph, new Symbol(null, start, true));
            // Starting at 1 keeps the division from being by zero. If the only reachable nodes are
            // the start nodes, every value is 0. Distances 0, 1, 2 and 4 normalize to 0, 0.25, 0.5
            // and 1.
            int max = 1;
            for (int i = 0; i < distances.Length; i++)
            {
                max = System.Math.Max(max, distances[i]);
            }
            for (int i = 0; i < distances.Length; i++)
            {
                // Edges and unreachable nodes have -1 and get no member. The plain version stores
                // an int and the normalized version stores a float.
                if (distances[i] >= 0)
                {
                    graph.Symbols[i].SetMember(member, normalized ? (object)((float)distances[i] / max) : distances[i]);
                }
            }
        }

        /// <summary>
        /// MarkPath(string start, string end, string path): turns the nodes on a shortest path between a start and an end node into path.
        /// </summary>
        public static void MarkPath(Expression graph, List<object> parameters)
        {
            string start = "";
            string end = "";
            string path = "";
            if (parameters.Count != 3 || !Instruction.ParamToString(parameters[0], ref start) || !Instruction.ParamToString(parameters[1], ref end) || !Instruction.ParamToString(parameters[2], ref path))
            {
                graph.Context.Errors.Add("Syntax Error: use MarkPath(string start, string end, string path).");
                return;
            }
            int[] distances = GetDistances(graph, new Symbol(null, start, true));
            Symbol endPattern = new Symbol(null, end, true);
            Symbol node = null;
            for (int i = 0; i < distances.Length; i++)
            {
                // Requiring a distance above 0 skips start nodes and unreachable nodes. The
                // nearest end node wins, and on a tie the first one found wins. node.Index is
                // valid here because GetDistances has just set the indices.
                if (distances[i] > 0 && graph.Symbols[i].CompareTo(endPattern, false) && (node == null || distances[i] < distances[node.Index]))
                {
                    node = graph.Symbols[i];
                }
            }
            if (node == null)
            {
                graph.Context.Results.Add("MarkPath: No path found...");
                return;
            }
            Symbol pathSymbol = new Symbol(null, path, true);
            // Walks back one step at a time to a neighbour that is one edge closer, then
            // transforms it. For an end node at distance 3, the nodes at distances 2 and 1 become
            // path, while the start and end nodes keep their own symbols.
            while (distances[node.Index] > 1)
            {
                foreach (Symbol neighbor in GetNeighbors(node))
                {
                    if (distances[neighbor.Index] == distances[node.Index] - 1)
                    {
                        node = neighbor;
                        break;
                    }
                }
                node.TransformInto(pathSymbol, false);
            }
        }

        /// <summary>
        /// Sets Mark to 1 on the edges of the node that repeat a connection already made by another of its edges.
        /// </summary>
        public static void MarkDoubleEdges(Symbol node)
        {
            List<Symbol> edges = new List<Symbol>();
            // An edge can be in both lists, so the check edges[i] != edges[j] keeps an edge from
            // matching itself.
            edges.AddRange(node.Outputs);
            edges.AddRange(node.Inputs);
            for (int i = 0; i < edges.Count; i++)
            {
                for (int j = i + 1; j < edges.Count; j++)
                {
                    // Both orientations count as the same connection. The first edge of each group
                    // keeps Mark 0 and later copies get 1. For edges A-B, B-A and A-B, the second
                    // and third are marked. An edge whose Mark is already set takes no part in the
                    // comparisons.
                    if (edges[i].Mark == 0 && edges[j].Mark == 0 && edges[i] != edges[j]
                        && ((edges[i].Start == edges[j].Start && edges[i].End == edges[j].End) || (edges[i].Start == edges[j].End && edges[i].End == edges[j].Start)))
                    {
                        edges[j].Mark = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a node once for each edge that links to it, so parallel edges give repeats.
        /// Callers remove these through a hash set or a distance check.
        /// </summary>
        private static List<Symbol> GetNeighbors(Symbol node)
        {
            List<Symbol> neighbors = new List<Symbol>();
            for (int i = 0; i < node.Outputs.Count; i++)
            {
                if (node.Outputs[i].End != null)
                {
                    neighbors.Add(node.Outputs[i].End);
                }
            }
            for (int i = 0; i < node.Inputs.Count; i++)
            {
                if (node.Inputs[i].Start != null)
                {
                    neighbors.Add(node.Inputs[i].Start);
                }
            }
            return neighbors;
        }

        /// <summary>
        /// Breadth-first search that uses found as its queue. The index runs along the list while
        /// it grows, and the result includes the node itself.
        /// </summary>
        private static List<Symbol> Reachable(Symbol node)
        {
            List<Symbol> found = new List<Symbol>();
            HashSet<Symbol> seen = new HashSet<Symbol>();
            seen.Add(node);
            found.Add(node);
            for (int i = 0; i < found.Count; i++)
            {
                foreach (Symbol neighbor in GetNeighbors(found[i]))
                {
                    if (seen.Add(neighbor))
                    {
                        found.Add(neighbor);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The distance in edges of every node from the nearest node matching the pattern (-1: unreachable or an edge).
        /// </summary>
        private static int[] GetDistances(Expression graph, Symbol pattern)
        {
            // SetIndices runs first because the array below is read and written through each
            // neighbour's Index.
            graph.SetIndices();
            graph.CreateInputsAndOutputs();
            int[] distances = new int[graph.Symbols.Count];
            List<Symbol> open = new List<Symbol>();
            for (int i = 0; i < graph.Symbols.Count; i++)
            {
                distances[i] = -1;
                if (!graph.Symbols[i].IsEdge() && graph.Symbols[i].CompareTo(pattern, false))
                {
                    distances[i] = 0;
                    open.Add(graph.Symbols[i]);
                }
            }
            // Multi-source search: every matching node starts at 0, so each node gets its distance
            // to the nearest match. For S-A-B with a second start T next to B, B gets 1 rather
            // than 2.
            for (int i = 0; i < open.Count; i++)
            {
                foreach (Symbol neighbor in GetNeighbors(open[i]))
                {
                    if (distances[neighbor.Index] < 0)
                    {
                        distances[neighbor.Index] = distances[open[i].Index] + 1;
                        open.Add(neighbor);
                    }
                }
            }
            return distances;
        }
    }
}
