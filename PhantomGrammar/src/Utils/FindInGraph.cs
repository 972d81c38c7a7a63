/*
 * Searches an Expression graph for places where a rule's left-hand pattern fits, and records a
 * match by copying each pattern symbol's ReplaceID onto the graph symbol it is bound to. The
 * public FindGraph overloads choose start symbols, and PrepareGraph finds the pattern's anchor
 * symbol and builds Inputs/Outputs lists. FindFromNode or FindFromCell then start a recursive walk
 * in which the node matchers call the edge matchers and the edge matchers call back into the node
 * matchers. MatchGraphNode explores alternative edge choices by taking snapshots of ReplaceIDs,
 * restarting from the root and restoring them; SingleMatchGraphNode stops at the first stored
 * result; the cell matcher works greedily on the graph itself. In node mode, each ReplaceID
 * snapshot paired with each usable right side of the rule becomes one Transformation in the
 * caller's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammar.Utils
{
    /// <summary>
    /// Static class for searching for rule's left parts in graph.
    /// </summary>
    static class FindInGraph
    {
        #region Public functions
        #region Find as cellular automaton
        /// <summary>
        /// Warning: result expression must be created - use graph with CreateInputsAndOutputs().
        /// </summary>
        internal static bool FindGraph(Expression graph, Expression pattern)
        {
            // Without this check, pattern.Symbols[0] below would throw on an empty pattern.
            if (pattern.Symbols.Count == 0) return false;
            // The pattern's Inputs/Outputs are built once for all candidates, while each candidate
            // start gets its own graph clone with freshly built lists.
            pattern.CreateInputsAndOutputs();
            // Shared by all start candidates; it is still empty whenever a new candidate is tried,
            // because any stored entry ends the method with true.
            List<int[]> results = new List<int[]>();

            // Every graph symbol is tried, in index order, as the image of the pattern's first
            // symbol, and the first success ends the search.
            for (int i = 0; i < graph.Symbols.Count; i++)
            {
                if (graph.Symbols[i].CompareTo(pattern.Symbols[0], true))
                {
                    // Marks left by the previous attempt would make SingleMatchGraphNode treat
                    // pattern symbols as already visited (mark 2), so they are reset before each
                    // candidate.
                    pattern.ClearMarks();

                    // Matching writes ReplaceIDs into the symbols it binds, so it runs on a clone
                    // and leaves graph as it was; the start symbol is looked up in the clone at
                    // the same index i.
                    Expression curr = graph.Clone();
                    curr.CreateInputsAndOutputs();

                    // SingleMatchGraphNode can return false after one of its restarts has already
                    // stored a full match in results, so results.Count is checked as well as the
                    // return value.
                    if (SingleMatchGraphNode(results, curr, curr.Symbols[i], i, pattern,
                        pattern.Symbols[0], 0) || results.Count > 0) return true;
                }
            }
            return false;
        }
        #endregion

        #region Find nondeterministically
        /// <summary>
        /// Collects transformations for rule from many start symbols: the graph's NonTerminals when
        /// that list exists, otherwise all of its symbols. With FindOnlyOneOption the starts are
        /// visited in an order drawn from the context's Random and the loop stops at the first
        /// start that yields a match; otherwise every start is visited and every match is kept.
        /// </summary>
        internal static void FindGraph(List<Transformation> results, Expression graph, Rule rule,
            Expression pattern)
        {
            // A null anchor means the pattern has no symbol to start from; PrepareGraph has
            // already added a warning, so nothing is searched.
            Symbol firstNode = PrepareGraph(graph, pattern);
            if (firstNode == null) return;

            int[] order;
            int j;
            
            if (graph.NonTerminals != null)
            {
                // order maps each loop step to the position of the non-terminal tried at that
                // step; only in the one-option case is it drawn with the context's Random, so the
                // single match found need not be at the lowest index.
                if (!rule.Grammar.FindOnlyOneOption)
                    order = Misc.OrderedSet(graph.NonTerminals.Count);
                else order = Misc.RandomSet(graph.NonTerminals.Count, graph.Context.Random);
                for (j = 0; j < graph.NonTerminals.Count; j++)
                    if (FindFromNode(results, graph, rule, pattern, graph.NonTerminals[order[j]], firstNode))
                    {
                        // In one-option mode the first start that produces any match ends the
                        // loop; in the other mode every start adds its matches to results.
                        if (rule.Grammar.FindOnlyOneOption) break;
                    }
            }
            else
            {
                // Same selection of start order as above, applied to all symbols because the graph
                // has no NonTerminals list.
                if (!rule.Grammar.FindOnlyOneOption)
                    order = Misc.OrderedSet(graph.Symbols.Count);
                else order = Misc.RandomSet(graph.Symbols.Count, graph.Context.Random);
                for (int i = 0; i < graph.Symbols.Count; i++)
                    if (FindFromNode(results, graph, rule, pattern, graph.Symbols[order[i]], firstNode))
                    {
                        if (rule.Grammar.FindOnlyOneOption) break;
                    }
            }
        }

        /// <summary>
        /// Searches from one given start symbol only, either with the greedy cell matcher that
        /// works directly on graph or with the backtracking node matcher that works on a clone.
        /// </summary>
        internal static void FindGraph(List<Transformation> results, Expression graph, Rule rule,
            Expression pattern, Symbol startFrom, bool asCellularAutomaton)
        {
            Symbol firstNode = PrepareGraph(graph, pattern);
            if (firstNode == null) return;
            // The cell path passes startFrom itself, while the node path looks startFrom up by
            // Index in a clone.
            if (asCellularAutomaton)
            {
                FindFromCell(results, graph, rule, pattern, startFrom, firstNode);
            }
            else
                {
                    FindFromNode(results, graph, rule, pattern, startFrom, firstNode);
                }
        }
        #endregion
        #endregion


        #region Private functions
        private static Symbol PrepareGraph(Expression graph, Expression pattern)
        {
            // The symbol returned here anchors the search: start candidates are compared against
            // it, and its Index becomes the pattern root that the matchers restart from.
            Symbol firstNode = pattern.FindFirstReplaceID();
            if (firstNode == null)
            {
                // A missing anchor is reported into the context's error list instead of being
                // thrown, and callers return without adding results.
                graph.Context.Errors.Add("Warning: first node in graph search pattern not found!");
                return null;
            }
            // Both graphs need Inputs/Outputs before matching, because the matchers walk each
            // symbol's Inputs, Outputs, Start and End.
            graph.CreateInputsAndOutputs();
            pattern.CreateInputsAndOutputs();

            return firstNode;
        }

        /// <summary>
        /// Tries one start symbol against the anchor, turns each ReplaceID snapshot found into one
        /// Transformation per usable right side, and reports whether any snapshot was found.
        /// </summary>
        private static bool FindFromNode(List<Transformation> results, Expression graph, Rule rule,
            Expression pattern, Symbol startFrom, Symbol firstNode)
        {
            List<int[]> matches = new List<int[]>();
            // The start must compare equal to the anchor and pass the grammar's ExecutionFilter;
            // otherwise no matching runs, matches stays empty and the method returns false.
            if (startFrom.CompareTo(firstNode, false) &&
                startFrom.CheckFilter(rule.Grammar.ExecutionFilter))
            {
                // Marks on the pattern must start at 0, or the matcher would skip pattern symbols
                // and edges that an earlier search left marked.
                pattern.ClearMarks();
                // The clone takes all ReplaceID writes, so a failed or partial match leaves graph
                // itself unchanged.
                Expression curr = graph.Clone();
                curr.CreateInputsAndOutputs();

                // FindOnlyOneOption chooses the matcher that stops after its first stored result;
                // otherwise MatchGraphNode keeps every alternative it reaches.
                if (rule.Grammar.FindOnlyOneOption)
                {
                    // In single mode, once a restart has stored a match, every later
                    // SingleMatchGraphNode call returns false, so matches then holds that
                    // restart's snapshot instead of one added here.
                    if (SingleMatchGraphNode(matches, curr, curr.Symbols[startFrom.Index], startFrom.Index, pattern,
                        firstNode, firstNode.Index))
                    {
                        matches.Add(curr.GetReplaceIDs());
                    }
                }
                else

                    if (MatchGraphNode(matches, curr, curr.Symbols[startFrom.Index], startFrom.Index, pattern,
                        firstNode, firstNode.Index))
                    {
                        // Alternatives found by restarts were appended to matches inside the
                        // matcher; the snapshot added here is the mapping left on the main path.
                        matches.Add(curr.GetReplaceIDs());
                    }
            }
            // Runs whether or not matching was attempted, so graph holds no ReplaceIDs when the
            // next start is searched.
            graph.ClearReplaceIDs();

            // Because && binds tighter than ||, a right side qualifies when it has positive
            // probability and applications left, or when ApplicationsLeft is -1 at any
            // probability. For example, probability 0 with -1 qualifies, but probability 0.5 with
            // 0 left does not; two matches and three qualifying right sides give six
            // transformations.
            for (int i = 0; i < matches.Count; i++)
                for (int j = 0; j < rule.Right.Count; j++)
                    if (rule.Right[j].CurrentProbability > 0 && rule.Right[j].ApplicationsLeft > 0 || rule.Right[j].ApplicationsLeft == -1)
                        results.Add(new Transformation(rule, matches[i], rule.Right[j], rule.Right[j].CurrentProbability));

            return matches.Count > 0;
        }
        
        /// <summary>
        /// Called when search finds consideringEdge, but checking for full match of search pattern
        /// is still required. Warning: results expression must be created.
        /// </summary>
        private static bool MatchGraphEdge(List<int[]> results, Expression currentMatch, Symbol consideringEdge,
            int startIndex, Expression pattern, Symbol patternEdge, int patternStartIndex, int direction)
        {
            // The edge labels are compared first; then a positive direction pairs the graph edge's
            // End with the pattern edge's End, a negative one pairs the two Starts, and the full
            // recursive node match decides the result.
            if (consideringEdge.CompareTo(patternEdge, true))
            {
                if (direction > 0 && MatchGraphNode(results, currentMatch, consideringEdge.End,
                                      startIndex, pattern, patternEdge.End, patternStartIndex)) return true;
                if (direction < 0
                    && MatchGraphNode(results, currentMatch, consideringEdge.Start, startIndex,
                                      pattern, patternEdge.Start, patternStartIndex)) return true;
            }
            return false;
        }

        /// <summary>
        /// Used when a bidirectional pattern edge is matched by a graph edge walked against its
        /// stored direction: the graph edge's Start stands for the pattern's End, and its End
        /// stands for the pattern's Start.
        /// </summary>
        private static bool MatchGraphEdgeReversed(List<int[]> results, Expression currentMatch, Symbol consideringEdge,
            int startIndex, Expression pattern, Symbol patternEdge, int patternStartIndex, int direction)
        {
            if (consideringEdge.CompareTo(patternEdge, true))
            {
                if (direction > 0 && MatchGraphNode(results, currentMatch, consideringEdge.Start,
                                      startIndex, pattern, patternEdge.End, patternStartIndex)) return true;
                if (direction < 0
                    && MatchGraphNode(results, currentMatch, consideringEdge.End, startIndex,
                                      pattern, patternEdge.Start, patternStartIndex)) return true;
            }
            return false;
        }

        /// <summary>
        /// Check without recursion that decides whether a graph edge can be a candidate: it must be
        /// unbound, compare equal to the pattern edge, and have a matching endpoint on the given
        /// side. Direction 0 always gives false.
        /// </summary>
        private static bool MatchGraphEdgeSurface(Symbol consideringEdge, Symbol patternEdge, int direction)
        {
            // A ReplaceID of 0 or more means some pattern symbol is already bound here; rejecting
            // it keeps one graph edge from standing for two pattern edges.
            if (consideringEdge.ReplaceID >= 0) return false;
            if (consideringEdge.CompareTo(patternEdge, true))
            {
                if(direction > 0 && consideringEdge.End.CompareTo(patternEdge.End, true)) return true;
                if (direction < 0 && consideringEdge.Start.CompareTo(patternEdge.Start, true)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reversed form of MatchGraphEdgeSurface: for a positive direction the graph edge's Start
        /// is checked against the pattern's End, and for a negative one its End against the
        /// pattern's Start.
        /// </summary>
        private static bool MatchGraphEdgeSurfaceReversed(Symbol consideringEdge, Symbol patternEdge, int direction)
        {
            if (consideringEdge.ReplaceID >= 0) return false;
            if (consideringEdge.CompareTo(patternEdge, true))
            {
                if (direction > 0 && consideringEdge.Start.CompareTo(patternEdge.End, true)) return true;
                if (direction < 0 && consideringEdge.End.CompareTo(patternEdge.Start, true)) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether pattern fully matches graph. Warning: result expression must be created.
        /// </summary>
        private static bool MatchGraphNode(List<int[]> results, Expression currentMatch, Symbol consideringNode,
            int startIndex, Expression pattern, Symbol patternNode, int patternStartIndex)
        {
            //Null reached - end of graph
            if (consideringNode == null && patternNode == null) return true;
            //Not match
            if (consideringNode == null || patternNode == null)
                return false;
            //Matched several times
            if (consideringNode.ReplaceID >= 0 && consideringNode.ReplaceID != patternNode.ReplaceID)
                return false;
            // A pattern symbol marked 2 was visited earlier in this walk, so reaching it again
            // succeeds only at the graph symbol that already carries its ReplaceID; this keeps
            // cycles in the pattern bound to one graph symbol.
            if (patternNode.Mark == 2 && consideringNode.ReplaceID != patternNode.ReplaceID)
                return false;

            // Mark 0 means untouched, 1 means an edge was chosen but not walked into, and 2 means
            // visited; setting 2 before the recursion keeps a cycle from leading the walk back
            // into this symbol without limit.
            patternNode.Mark = 2;

            // When the pattern symbol has a Start it is matched as an edge, and both of its ends
            // are checked; the reversed orientation is tried only for a bidirectional pattern
            // edge.
            if (patternNode.Start != null)
            {
                if (!(MatchGraphEdgeSurface(consideringNode, patternNode, -1) &&
                      MatchGraphEdge(results, currentMatch, consideringNode, startIndex,
                                     pattern, patternNode, patternStartIndex, -1)))
                {
                    if (patternNode.Type == SymbolType.BidirectionalEdge)
                    {
                        if (!(MatchGraphEdgeSurfaceReversed(consideringNode, patternNode, -1) &&
                        MatchGraphEdgeReversed(results, currentMatch, consideringNode, startIndex,
                                     pattern, patternNode, patternStartIndex, -1))) return false;
                    }
                    else return false;
                }
            }
            if (patternNode.End != null)
            {
                if (!(MatchGraphEdgeSurface(consideringNode, patternNode, 1) &&
                    MatchGraphEdge(results, currentMatch, consideringNode, startIndex,
                                   pattern, patternNode, patternStartIndex, 1)))
                {
                    if (patternNode.Type == SymbolType.BidirectionalEdge)
                    {
                        if (!(MatchGraphEdgeSurfaceReversed(consideringNode, patternNode, 1) &&
                        MatchGraphEdgeReversed(results, currentMatch, consideringNode, startIndex,
                                       pattern, patternNode, patternStartIndex, 1))) return false;
                    }
                    else return false;
                }
            }

            // The binding is written only after both edge ends have matched, so a failure above
            // leaves this graph symbol unbound.
            consideringNode.ReplaceID = patternNode.ReplaceID;

            // A pattern symbol with no Outputs list makes the match fail at this point, before any
            // edge loop runs.
            if (patternNode.Outputs == null) return false;
            for (int i = 0; i < patternNode.Outputs.Count; i++)
            {
                // An output marked 2 was already handled through another path and needs no check
                // from here.
                if (patternNode.Outputs[i].Mark == 2) continue;
                if (patternNode.Outputs[i].Mark == 0)
                {
                    // Gathers every unbound graph edge at this node that could play this pattern
                    // output: its forward outputs, plus its inputs walked backwards when the
                    // pattern edge is bidirectional.
                    List<Symbol> options = new List<Symbol>();
                    patternNode.Outputs[i].Mark = 1;

                    for (int j = 0; j < consideringNode.Outputs.Count; j++)
                        if (MatchGraphEdgeSurface(consideringNode.Outputs[j], patternNode.Outputs[i], 1))
                            options.Add(consideringNode.Outputs[j]);
                    if (patternNode.Outputs[i].Type == SymbolType.BidirectionalEdge)
                        for (int j = 0; j < consideringNode.Inputs.Count; j++)
                            if (MatchGraphEdgeSurfaceReversed(consideringNode.Inputs[j], patternNode.Outputs[i], 1))
                                options.Add(consideringNode.Inputs[j]);

                    // With no candidate, the pattern edge cannot be placed at this node, so this
                    // branch of the search fails.
                    if (options.Count == 0) return false;
                    //Try other options first
                    options = ShuffleOptions(options, currentMatch.Context.Random);

                    // Candidates from index 1 on are tried by binding each to this pattern edge
                    // and restarting the whole match from the root (startIndex,
                    // patternStartIndex); a full success is stored in results as a ReplaceID
                    // snapshot. For example, candidates shuffled to [e2, e1] send e1 through a
                    // restart and keep e2 for the current path.
                    for (int j = 1; j < options.Count; j++)
                    {
                        // Snapshots of both ReplaceID sets let each restart run on the shared
                        // expressions and then be undone, so the current path resumes with the
                        // ReplaceIDs it had.
                        int[] prevIDs = currentMatch.GetReplaceIDs();
                        int[] prevIDsPattern = pattern.GetReplaceIDs();
                        pattern.ClearMarks(2);

                        currentMatch.Symbols[options[j].Index].ReplaceID = patternNode.Outputs[i].ReplaceID;
                        if (MatchGraphNode(results, currentMatch, currentMatch.Symbols[startIndex],
                            startIndex, pattern, pattern.Symbols[patternStartIndex], patternStartIndex))
                        {
                            results.Add(currentMatch.GetReplaceIDs());
                        }

                        currentMatch.RestoreReplaceIDs(prevIDs);
                        pattern.RestoreReplaceIDs(prevIDsPattern);
                    }

                    // options[0] always exists here, because an empty list already returned above,
                    // and it continues the current path. A graph edge whose Start is this node
                    // came from Outputs and is walked forward; any other came from Inputs and is
                    // walked reversed.
                    if (options.Count >= 1)
                    {
                        currentMatch.Symbols[options[0].Index].ReplaceID = patternNode.Outputs[i].ReplaceID;
                        if (options[0].Start == consideringNode)
                        {
                            if (!MatchGraphEdge(results, currentMatch, currentMatch.Symbols[options[0].Index],
                            startIndex, pattern, patternNode.Outputs[i], patternStartIndex, 1))
                                return false;
                        }
                        else
                        {
                            if (!MatchGraphEdgeReversed(results, currentMatch, currentMatch.Symbols[options[0].Index],
                            startIndex, pattern, patternNode.Outputs[i], patternStartIndex, 1))
                                return false;
                        }
                    }
                }
                else
                {
                    // This output was bound to a graph edge earlier in the walk. If its far end is
                    // still untouched, the walk follows the graph edge carrying the same ReplaceID
                    // into its End, or into its Start when a bidirectional edge is stored as an
                    // input.
                    if (patternNode.Outputs[i].End.Mark == 0)
                    {
                        bool found = false;
                        for (int j = 0; j < consideringNode.Outputs.Count; j++)
                            if (patternNode.Outputs[i].ReplaceID == consideringNode.Outputs[j].ReplaceID)
                            {
                                found = true;
                                // The break sits outside the if, so only the first graph edge with
                                // that ReplaceID is followed, whether or not the recursion
                                // succeeds.
                                if (!MatchGraphNode(results, currentMatch, consideringNode.Outputs[j].End,
                                    startIndex, pattern, patternNode.Outputs[i].End, patternStartIndex))
                                    return false; break;
                            }
                        if (!found && patternNode.Outputs[i].Type == SymbolType.BidirectionalEdge)
                        {
                            for (int j = 0; j < consideringNode.Inputs.Count; j++)
                                if (patternNode.Outputs[i].ReplaceID == consideringNode.Inputs[j].ReplaceID)
                                {
                                    found = true;
                                    if (!MatchGraphNode(results, currentMatch, consideringNode.Inputs[j].Start,
                                        startIndex, pattern, patternNode.Outputs[i].End, patternStartIndex))
                                        return false; break;
                                }
                        }
                        // No attached graph edge carries the pattern edge's ReplaceID, so this
                        // graph node is not the one the pattern edge connects to.
                        if (!found) return false;
                    }
                    else //if connection from consideringNode to output end already exists
                    {
                        // The far end is already marked, so only the presence of an attached graph
                        // edge with the matching ReplaceID is checked, without recursion.
                        bool found = false;
                        for (int j = 0; j < consideringNode.Outputs.Count; j++)
                            if (patternNode.Outputs[i].ReplaceID == consideringNode.Outputs[j].ReplaceID)
                            { found = true; break; }
                        if (!found && patternNode.Outputs[i].Type == SymbolType.BidirectionalEdge)
                        {
                            for (int j = 0; j < consideringNode.Inputs.Count; j++)
                                if (patternNode.Outputs[i].ReplaceID == consideringNode.Inputs[j].ReplaceID)
                                { found = true; break; }
                        }
                        if (!found) return false;
                    }
                }
            }

            // Inputs mirror the outputs loop: candidates come from the graph node's Inputs, plus
            // its Outputs walked backwards for bidirectional pattern edges, and direction -1 is
            // used throughout.
            for (int i = 0; i < patternNode.Inputs.Count; i++)
            {
                if (patternNode.Inputs[i].Mark == 2) continue;
                if (patternNode.Inputs[i].Mark == 0)
                {
                    List<Symbol> options = new List<Symbol>();
                    patternNode.Inputs[i].Mark = 1;

                    for (int j = 0; j < consideringNode.Inputs.Count; j++)
                        if (MatchGraphEdgeSurface(consideringNode.Inputs[j], patternNode.Inputs[i], -1))
                            options.Add(consideringNode.Inputs[j]);
                    if (patternNode.Inputs[i].Type == SymbolType.BidirectionalEdge)
                        for (int j = 0; j < consideringNode.Outputs.Count; j++)
                            if (MatchGraphEdgeSurfaceReversed(consideringNode.Outputs[j], patternNode.Inputs[i], -1))
                                options.Add(consideringNode.Outputs[j]);

                    // With no usable input edge at this node, the pattern cannot be completed
                    // along this branch.
                    if (options.Count == 0) return false;
                    //Try other options first
                    options = ShuffleOptions(options, currentMatch.Context.Random);

                    // Same restart scheme as for outputs, binding the candidate input edge and
                    // rematching from the root.
                    for (int j = 1; j < options.Count; j++)
                    {
                        int[] prevIDs = currentMatch.GetReplaceIDs();
                        int[] prevIDsPattern = pattern.GetReplaceIDs();
                        pattern.ClearMarks(2);

                        currentMatch.Symbols[options[j].Index].ReplaceID = patternNode.Inputs[i].ReplaceID;
                        if (MatchGraphNode(results, currentMatch, currentMatch.Symbols[startIndex],
                            startIndex, pattern, pattern.Symbols[patternStartIndex], patternStartIndex))
                        {
                            results.Add(currentMatch.GetReplaceIDs());
                        }

                        // Restoring both sides after each restart keeps one alternative's bindings
                        // from blocking the next one or the main path.
                        currentMatch.RestoreReplaceIDs(prevIDs);
                        pattern.RestoreReplaceIDs(prevIDsPattern);
                    }

                    if (options.Count >= 1)
                    {
                        currentMatch.Symbols[options[0].Index].ReplaceID = patternNode.Inputs[i].ReplaceID;
                        // A candidate whose End is this node came from Inputs and is matched
                        // toward its Start; any other came from Outputs and is matched reversed.
                        if (options[0].End == consideringNode)
                        {
                            if (!MatchGraphEdge(results, currentMatch, currentMatch.Symbols[options[0].Index],
                            startIndex, pattern, patternNode.Inputs[i], patternStartIndex, -1))
                                return false;
                        }
                        else
                        {
                            if (!MatchGraphEdgeReversed(results, currentMatch, currentMatch.Symbols[options[0].Index],
                            startIndex, pattern, patternNode.Inputs[i], patternStartIndex, -1))
                                return false;
                        }
                    }
                }
                else
                {
                    // Mirror of the output case: when an input bound earlier has an unvisited
                    // start node, the walk follows the graph edge with the same ReplaceID into its
                    // Start, or into the End of a reversed bidirectional edge.
                    if (patternNode.Inputs[i].Start.Mark == 0)
                    {
                        bool found = false;
                        for (int j = 0; j < consideringNode.Inputs.Count; j++)
                            if (patternNode.Inputs[i].ReplaceID == consideringNode.Inputs[j].ReplaceID)
                            {
                                found = true;
                                // As for outputs, only the first graph input with the matching
                                // ReplaceID is followed, because the break runs after the check.
                                if (!MatchGraphNode(results, currentMatch, consideringNode.Inputs[j].Start,
                                        startIndex, pattern, patternNode.Inputs[i].Start, patternStartIndex))
                                    return false; break;
                            }
                        if (!found && patternNode.Inputs[i].Type == SymbolType.BidirectionalEdge)
                        {
                            for (int j = 0; j < consideringNode.Outputs.Count; j++)
                                if (patternNode.Inputs[i].ReplaceID == consideringNode.Outputs[j].ReplaceID)
                                {
                                    found = true;
                                    if (!MatchGraphNode(results, currentMatch, consideringNode.Outputs[j].End,
                                        startIndex, pattern, patternNode.Inputs[i].Start, patternStartIndex))
                                        return false; break;
                                }
                        }
                        if (!found) return false;
                    }
                    else //if connection from input start to consideringNode already exists
                    {
                        // The input's start node is already visited, so only the presence of the
                        // bound graph edge at this node is confirmed.
                        bool found = false;
                        for (int j = 0; j < consideringNode.Inputs.Count; j++)
                            if (patternNode.Inputs[i].ReplaceID == consideringNode.Inputs[j].ReplaceID)
                            {
                                found = true;
                                break;
                            }
                        if (!found && patternNode.Inputs[i].Type == SymbolType.BidirectionalEdge)
                        {
                            for (int j = 0; j < consideringNode.Outputs.Count; j++)
                                if (patternNode.Inputs[i].ReplaceID == consideringNode.Outputs[j].ReplaceID)
                                {
                                    found = true;
                                    break;
                                }
                        }
                        if (!found) return false;
                    }
                }
            }

            // Every pattern edge at this symbol found a place; the bindings written during the
            // walk stay on currentMatch for the caller to snapshot.
            return true;
        }

        /// <summary>
        /// Draws elements uniformly at random without replacement, so every order is equally
        /// likely; the list passed in ends up empty and a new list is returned, which is why
        /// callers reassign options.
        /// </summary>
        private static List<Symbol> ShuffleOptions(List<Symbol> options, Random random)
        {
            List<Symbol> res = new List<Symbol>();

            while (options.Count > 0)
            {
                int i = random.Next(options.Count);
                res.Add(options[i]);
                options.RemoveAt(i);
            }
            return res;
        }


        /// <summary>
        /// Same as MatchGraphEdge but recursing into SingleMatchGraphNode, so the stop after the
        /// first result holds throughout the walk.
        /// </summary>
        private static bool SingleMatchGraphEdge(List<int[]> results, Expression currentMatch, Symbol consideringEdge,
            int startIndex, Expression pattern, Symbol patternEdge, int patternStartIndex, int direction)
        {
            if (consideringEdge.CompareTo(patternEdge, true))
            {
                if (direction > 0 && SingleMatchGraphNode(results, currentMatch, consideringEdge.End,
                                      startIndex, pattern, patternEdge.End, patternStartIndex)) return true;
                if (direction < 0
                    && SingleMatchGraphNode(results, currentMatch, consideringEdge.Start, startIndex,
                                      pattern, patternEdge.Start, patternStartIndex)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reversed form of SingleMatchGraphEdge, used for bidirectional pattern edges walked
        /// against a graph edge's stored direction.
        /// </summary>
        private static bool SingleMatchGraphEdgeReversed(List<int[]> results, Expression currentMatch, Symbol consideringEdge,
            int startIndex, Expression pattern, Symbol patternEdge, int patternStartIndex, int direction)
        {
            if (consideringEdge.CompareTo(patternEdge, true))
            {
                if (direction > 0 && SingleMatchGraphNode(results, currentMatch, consideringEdge.Start,
                                      startIndex, pattern, patternEdge.End, patternStartIndex)) return true;
                if (direction < 0
                    && SingleMatchGraphNode(results, currentMatch, consideringEdge.End, startIndex,
                                      pattern, patternEdge.Start, patternStartIndex)) return true;
            }
            return false;
        }

        /// <summary>
        /// Variant of MatchGraphNode that stops at the first stored result: candidates are tried in
        /// the order they were collected, without shuffling, and once one restart succeeds the rest
        /// of the search unwinds with false.
        /// </summary>
        private static bool SingleMatchGraphNode(List<int[]> results, Expression currentMatch, Symbol consideringNode,
            int startIndex, Expression pattern, Symbol patternNode, int patternStartIndex)
        {
            // After any result has been stored, every call returns false at once; callers
            // therefore test results.Count as well as the return value.
            if (results.Count > 0) return false;

            //Null reached - end of graph
            if (consideringNode == null && patternNode == null) return true;
            //Not match
            if (consideringNode == null || patternNode == null)
                return false;
            //Matched several times
            if (consideringNode.ReplaceID >= 0 && consideringNode.ReplaceID != patternNode.ReplaceID)
                return false;
            // As in MatchGraphNode, a pattern symbol already visited may only be met again at the
            // graph symbol bound to it.
            if (patternNode.Mark == 2 && consideringNode.ReplaceID != patternNode.ReplaceID)
                return false;

            patternNode.Mark = 2;

            if (patternNode.Start != null)
            {
                if (!(MatchGraphEdgeSurface(consideringNode, patternNode, -1) &&
                      SingleMatchGraphEdge(results, currentMatch, consideringNode, startIndex,
                                     pattern, patternNode, patternStartIndex, -1)))
                {
                    if (patternNode.Type == SymbolType.BidirectionalEdge)
                    {
                        if (!(MatchGraphEdgeSurfaceReversed(consideringNode, patternNode, -1) &&
                        SingleMatchGraphEdgeReversed(results, currentMatch, consideringNode, startIndex,
                                     pattern, patternNode, patternStartIndex, -1))) return false;
                    }
                    else return false;
                }
            }
            if (patternNode.End != null)
            {
                if (!(MatchGraphEdgeSurface(consideringNode, patternNode, 1) &&
                    SingleMatchGraphEdge(results, currentMatch, consideringNode, startIndex,
                                   pattern, patternNode, patternStartIndex, 1)))
                {
                    if (patternNode.Type == SymbolType.BidirectionalEdge)
                    {
                        if (!(MatchGraphEdgeSurfaceReversed(consideringNode, patternNode, 1) &&
                        SingleMatchGraphEdgeReversed(results, currentMatch, consideringNode, startIndex,
                                       pattern, patternNode, patternStartIndex, 1))) return false;
                    }
                    else return false;
                }
            }

            // Bound only after both edge ends have matched, so a failed edge check leaves this
            // graph symbol free.
            consideringNode.ReplaceID = patternNode.ReplaceID;

            // Each pattern output falls into one of three cases, as in MatchGraphNode: mark 2 is
            // skipped, mark 0 picks a graph edge, and mark 1 follows or confirms the graph edge
            // already bound.
            for (int i = 0; i < patternNode.Outputs.Count; i++)
            {
                if (patternNode.Outputs[i].Mark == 2) continue;
                if (patternNode.Outputs[i].Mark == 0)
                {
                    List<Symbol> options = new List<Symbol>();
                    patternNode.Outputs[i].Mark = 1;

                    for (int j = 0; j < consideringNode.Outputs.Count; j++)
                        if (MatchGraphEdgeSurface(consideringNode.Outputs[j], patternNode.Outputs[i], 1))
                            options.Add(consideringNode.Outputs[j]);
                    if (patternNode.Outputs[i].Type == SymbolType.BidirectionalEdge)
                        for (int j = 0; j < consideringNode.Inputs.Count; j++)
                            if (MatchGraphEdgeSurfaceReversed(consideringNode.Inputs[j], patternNode.Outputs[i], 1))
                                options.Add(consideringNode.Inputs[j]);

                    if (options.Count == 0) return false;
                    // Without shuffling, options[0] is the first forward output found and stays on
                    // the current path; later candidates are tried by restart in list order, and
                    // the first restart that succeeds fills results and ends the search.
                    for (int j = 1; j < options.Count; j++)
                    {
                        int[] prevIDs = currentMatch.GetReplaceIDs();
                        int[] prevIDsPattern = pattern.GetReplaceIDs();
                        pattern.ClearMarks(2);

                        currentMatch.Symbols[options[j].Index].ReplaceID = patternNode.Outputs[i].ReplaceID;
                        if (SingleMatchGraphNode(results, currentMatch, currentMatch.Symbols[startIndex],
                            startIndex, pattern, pattern.Symbols[patternStartIndex], patternStartIndex))
                        {
                            results.Add(currentMatch.GetReplaceIDs());
                        }

                        // ReplaceIDs are restored after each restart, so a failed alternative
                        // leaves no bindings behind.
                        currentMatch.RestoreReplaceIDs(prevIDs);
                        pattern.RestoreReplaceIDs(prevIDsPattern);
                    }

                    if (options.Count >= 1)
                    {
                        currentMatch.Symbols[options[0].Index].ReplaceID = patternNode.Outputs[i].ReplaceID;
                        // A candidate starting at this node came from Outputs and is walked
                        // forward; any other came from Inputs and is walked reversed.
                        if (options[0].Start == consideringNode)
                        {
                            if (!SingleMatchGraphEdge(results, currentMatch, currentMatch.Symbols[options[0].Index],
                            startIndex, pattern, patternNode.Outputs[i], patternStartIndex, 1))
                                return false;
                        }
                        else
                        {
                            if (!SingleMatchGraphEdgeReversed(results, currentMatch, currentMatch.Symbols[options[0].Index],
                            startIndex, pattern, patternNode.Outputs[i], patternStartIndex, 1))
                                return false;
                        }
                    }
                }
                else
                {
                    // Follows the graph edge already bound to this pattern output into its
                    // unvisited far end, as in MatchGraphNode.
                    if (patternNode.Outputs[i].End.Mark == 0)
                    {
                        bool found = false;
                        for (int j = 0; j < consideringNode.Outputs.Count; j++)
                            if (patternNode.Outputs[i].ReplaceID == consideringNode.Outputs[j].ReplaceID)
                            {
                                found = true;
                                if (!SingleMatchGraphNode(results, currentMatch, consideringNode.Outputs[j].End,
                                    startIndex, pattern, patternNode.Outputs[i].End, patternStartIndex))
                                    return false; break;
                            }
                        if (!found && patternNode.Outputs[i].Type == SymbolType.BidirectionalEdge)
                        {
                            for (int j = 0; j < consideringNode.Inputs.Count; j++)
                                if (patternNode.Outputs[i].ReplaceID == consideringNode.Inputs[j].ReplaceID)
                                {
                                    found = true;
                                    if (!SingleMatchGraphNode(results, currentMatch, consideringNode.Inputs[j].Start,
                                        startIndex, pattern, patternNode.Outputs[i].End, patternStartIndex))
                                        return false; break;
                                }
                        }
                        if (!found) return false;
                    }
                    else //if connection from consideringNode to output end already exists
                    {
                        // Both ends are visited, so it is enough that an edge bound to this
                        // pattern output is attached to this graph node.
                        bool found = false;
                        for (int j = 0; j < consideringNode.Outputs.Count; j++)
                            if (patternNode.Outputs[i].ReplaceID == consideringNode.Outputs[j].ReplaceID)
                            { found = true; break; }
                        if (!found && patternNode.Outputs[i].Type == SymbolType.BidirectionalEdge)
                        {
                            for (int j = 0; j < consideringNode.Inputs.Count; j++)
                                if (patternNode.Outputs[i].ReplaceID == consideringNode.Inputs[j].ReplaceID)
                                { found = true; break; }
                        }
                        if (!found) return false;
                    }
                }
            }

            // Inputs mirror the outputs loop, with direction -1 and with graph outputs walked
            // backwards for bidirectional pattern edges.
            for (int i = 0; i < patternNode.Inputs.Count; i++)
            {
                if (patternNode.Inputs[i].Mark == 2) continue;
                if (patternNode.Inputs[i].Mark == 0)
                {
                    List<Symbol> options = new List<Symbol>();
                    patternNode.Inputs[i].Mark = 1;

                    for (int j = 0; j < consideringNode.Inputs.Count; j++)
                        if (MatchGraphEdgeSurface(consideringNode.Inputs[j], patternNode.Inputs[i], -1))
                            options.Add(consideringNode.Inputs[j]);
                    if (patternNode.Inputs[i].Type == SymbolType.BidirectionalEdge)
                        for (int j = 0; j < consideringNode.Outputs.Count; j++)
                            if (MatchGraphEdgeSurfaceReversed(consideringNode.Outputs[j], patternNode.Inputs[i], -1))
                                options.Add(consideringNode.Outputs[j]);

                    if (options.Count == 0) return false;
                    // Restarts run in list order, so the earliest input candidate after options[0]
                    // that completes the pattern is the one recorded.
                    for (int j = 1; j < options.Count; j++)
                    {
                        int[] prevIDs = currentMatch.GetReplaceIDs();
                        int[] prevIDsPattern = pattern.GetReplaceIDs();
                        pattern.ClearMarks(2);

                        currentMatch.Symbols[options[j].Index].ReplaceID = patternNode.Inputs[i].ReplaceID;
                        if (SingleMatchGraphNode(results, currentMatch, currentMatch.Symbols[startIndex],
                            startIndex, pattern, pattern.Symbols[patternStartIndex], patternStartIndex))
                        {
                            results.Add(currentMatch.GetReplaceIDs());
                        }

                        currentMatch.RestoreReplaceIDs(prevIDs);
                        pattern.RestoreReplaceIDs(prevIDsPattern);
                    }

                    if (options.Count >= 1)
                    {
                        currentMatch.Symbols[options[0].Index].ReplaceID = patternNode.Inputs[i].ReplaceID;
                        // A candidate ending at this node came from Inputs and is matched toward
                        // its Start; any other is matched reversed.
                        if (options[0].End == consideringNode)
                        {
                            if (!SingleMatchGraphEdge(results, currentMatch, currentMatch.Symbols[options[0].Index],
                            startIndex, pattern, patternNode.Inputs[i], patternStartIndex, -1))
                                return false;
                        }
                        else
                        {
                            if (!SingleMatchGraphEdgeReversed(results, currentMatch, currentMatch.Symbols[options[0].Index],
                            startIndex, pattern, patternNode.Inputs[i], patternStartIndex, -1))
                                return false;
                        }
                    }
                }
                else
                {
                    // The walk continues through the graph edge carrying this pattern input's
                    // ReplaceID into its start node, or into the End of a reversed bidirectional
                    // edge.
                    if (patternNode.Inputs[i].Start.Mark == 0)
                    {
                        bool found = false;
                        for (int j = 0; j < consideringNode.Inputs.Count; j++)
                            if (patternNode.Inputs[i].ReplaceID == consideringNode.Inputs[j].ReplaceID)
                            {
                                found = true;
                                if (!SingleMatchGraphNode(results, currentMatch, consideringNode.Inputs[j].Start,
                                        startIndex, pattern, patternNode.Inputs[i].Start, patternStartIndex))
                                    return false; break;
                            }
                        if (!found && patternNode.Inputs[i].Type == SymbolType.BidirectionalEdge)
                        {
                            for (int j = 0; j < consideringNode.Outputs.Count; j++)
                                if (patternNode.Inputs[i].ReplaceID == consideringNode.Outputs[j].ReplaceID)
                                {
                                    found = true;
                                    if (!SingleMatchGraphNode(results, currentMatch, consideringNode.Outputs[j].End,
                                        startIndex, pattern, patternNode.Inputs[i].Start, patternStartIndex))
                                        return false; break;
                                }
                        }
                        if (!found) return false;
                    }
                    else //if connection from input start to consideringNode already exists
                    {
                        // The start node is already visited, so only the presence of the bound
                        // edge is checked.
                        bool found = false;
                        for (int j = 0; j < consideringNode.Inputs.Count; j++)
                            if (patternNode.Inputs[i].ReplaceID == consideringNode.Inputs[j].ReplaceID)
                            {
                                found = true;
                                break;
                            }
                        if (!found && patternNode.Inputs[i].Type == SymbolType.BidirectionalEdge)
                        {
                            for (int j = 0; j < consideringNode.Outputs.Count; j++)
                                if (patternNode.Inputs[i].ReplaceID == consideringNode.Outputs[j].ReplaceID)
                                {
                                    found = true;
                                    break;
                                }
                        }
                        if (!found) return false;
                    }
                }
            }

            // All pattern edges at this symbol were placed, and the bindings stay on currentMatch
            // for the caller's snapshot.
            return true;
        }
        #endregion


        #region Cellular automaton functions
        /// <summary>
        /// Cell-mode edge check: after testing the edge label and endpoint, it recurses at once
        /// into the far-end node, and it takes both expressions from the symbols' ParentExpression
        /// instead of a clone. A null endpoint makes the check fail instead of being followed.
        /// </summary>
        private static bool MatchGraphEdgeAsCell(Symbol consideringEdge, Symbol patternEdge, int direction)
        {
            // A graph edge already bound to a pattern symbol cannot be used again.
            if (consideringEdge.ReplaceID >= 0) return false;
            if (consideringEdge.CompareTo(patternEdge, true))
            {
                if (direction > 0 && consideringEdge.End != null && consideringEdge.End.CompareTo(patternEdge.End, true))
                {
                    return MatchGraphNodeAsCell(consideringEdge.ParentExpression, consideringEdge.End, consideringEdge.End.Index,
                        patternEdge.ParentExpression, patternEdge.End, patternEdge.End.Index);
                }

                if (direction < 0 && consideringEdge.Start != null && consideringEdge.Start.CompareTo(patternEdge.Start, true))
                {
                    return MatchGraphNodeAsCell(consideringEdge.ParentExpression, consideringEdge.Start, consideringEdge.Start.Index,
                         patternEdge.ParentExpression, patternEdge.Start, patternEdge.Start.Index);
                }
            }
            return false;
        }

        /// <summary>
        /// Reversed form for bidirectional pattern edges: the graph edge's Start is matched against
        /// the pattern's End, and its End against the pattern's Start.
        /// </summary>
        private static bool MatchGraphEdgeAsCellReversed(Symbol consideringEdge, Symbol patternEdge, int direction)
        {
            if (consideringEdge.ReplaceID >= 0) return false;
            if (consideringEdge.CompareTo(patternEdge, true))
            {
                if (direction > 0 && consideringEdge.Start != null && consideringEdge.Start.CompareTo(patternEdge.End, true))
                {
                    return MatchGraphNodeAsCell(consideringEdge.ParentExpression, consideringEdge.Start, consideringEdge.Start.Index,
                        patternEdge.ParentExpression, patternEdge.End, patternEdge.End.Index);
                }

                if (direction < 0 && consideringEdge.End != null && consideringEdge.End.CompareTo(patternEdge.Start, true))
                {
                    return MatchGraphNodeAsCell(consideringEdge.ParentExpression, consideringEdge.End, consideringEdge.End.Index,
                         patternEdge.ParentExpression, patternEdge.Start, patternEdge.Start.Index);
                }
            }
            return false;
        }

        /// <summary>
        /// Cell-mode search from one start symbol: matching runs directly on graph without a clone,
        /// and a success produces transformations that carry startFrom.Index instead of a ReplaceID
        /// snapshot.
        /// </summary>
        private static void FindFromCell(List<Transformation> results, Expression graph, Rule rule,
            Expression pattern, Symbol startFrom, Symbol firstNode)
        {
            if (startFrom.CompareTo(firstNode, true))
            {
                pattern.ClearMarks();
                // Marks are cleared on the pattern just before matching, so symbols visited by an
                // earlier cell search are examined again.
                if (MatchGraphNodeAsCell(graph, startFrom, startFrom.Index, pattern, firstNode,
                                         firstNode.Index))
                {
                    // Same qualification rule as in FindFromNode: positive probability with
                    // applications left, or ApplicationsLeft of -1 at any probability.
                    for (int j = 0; j < rule.Right.Count; j++)
                        if (rule.Right[j].CurrentProbability > 0 && rule.Right[j].ApplicationsLeft > 0 || rule.Right[j].ApplicationsLeft == -1)
                            results.Add(new Transformation(rule, startFrom.Index, rule.Right[j], rule.Right[j].CurrentProbability));
                }
            }
            // Matching wrote ReplaceIDs and marks onto graph itself, so both are cleared
            // afterwards, whether or not the match succeeded, before the next cell search.
            graph.ClearReplaceIDs(); graph.ClearMarks();
        }

        /// <summary>
        /// Greedy matcher without backtracking: for each unvisited pattern edge it accepts the
        /// first graph edge whose recursive match succeeds, never reconsiders that choice, and
        /// stores no alternative matches.
        /// </summary>
        private static bool MatchGraphNodeAsCell(Expression currentMatch, Symbol consideringNode,
            int startIndex, Expression pattern, Symbol patternNode, int patternStartIndex)
        {
            //Null reached - end of graph
            if (consideringNode == null && patternNode == null) return true;
            //Not match
            if (consideringNode == null || patternNode == null)
                return false;
            //Matched several times
            if (consideringNode.ReplaceID >= 0 && consideringNode.ReplaceID != patternNode.ReplaceID)
                return false;
            // A pattern symbol visited earlier may be met again only at the graph symbol already
            // bound to it.
            if (patternNode.Mark == 2 && consideringNode.ReplaceID != patternNode.ReplaceID)
                return false;

            patternNode.Mark = 2;

            // A pattern symbol with a Start is matched as an edge, and its reversed orientation is
            // tried only when it is bidirectional.
            if (patternNode.Start != null)
            {
                if (!MatchGraphEdgeAsCell(consideringNode, patternNode, -1))
                {
                    if (patternNode.Type == SymbolType.BidirectionalEdge)
                    {
                        if (!MatchGraphEdgeAsCellReversed(consideringNode, patternNode, -1))
                            return false;
                    }
                    else return false;
                }
            }

            if (patternNode.End != null)
            {
                if (!MatchGraphEdgeAsCell(consideringNode, patternNode, 1))
                {
                    if (patternNode.Type == SymbolType.BidirectionalEdge)
                    {
                        if (!MatchGraphEdgeAsCellReversed(consideringNode, patternNode, 1))
                            return false;
                    }
                    else return false;
                }
            }

            // Written only after both edge ends have matched.
            consideringNode.ReplaceID = patternNode.ReplaceID;

            // Only pattern edges with mark 0 are examined; edges marked 1 or 2 were placed earlier
            // in the walk and are not checked again from this node.
            for (int i = 0; i < patternNode.Outputs.Count; i++)
            {
                if (patternNode.Outputs[i].Mark == 0)
                {
                    patternNode.Outputs[i].Mark = 1;
                    bool found = false;

                    for (int j = 0; j < consideringNode.Outputs.Count; j++)
                        if (MatchGraphEdgeAsCell(consideringNode.Outputs[j], patternNode.Outputs[i], 1))
                        {
                            found = true; break;
                        }
                    // Graph inputs are searched backwards only when no forward output matched and
                    // the pattern edge is bidirectional.
                    if (patternNode.Outputs[i].Type == SymbolType.BidirectionalEdge && !found)
                    {
                        for (int j = 0; j < consideringNode.Inputs.Count; j++)
                            if (MatchGraphEdgeAsCellReversed(consideringNode.Inputs[j], patternNode.Outputs[i], 1))
                            {
                                found = true; break;
                            }
                    }
                    if (!found) return false;
                }
            }

            // Mirror of the outputs loop, with direction -1 and graph outputs walked backwards for
            // bidirectional pattern edges.
            for (int i = 0; i < patternNode.Inputs.Count; i++)
            {
                if (patternNode.Inputs[i].Mark == 0)
                {
                    patternNode.Inputs[i].Mark = 1;
                    bool found = false;

                    for (int j = 0; j < consideringNode.Inputs.Count; j++)
                        if (MatchGraphEdgeAsCell(consideringNode.Inputs[j], patternNode.Inputs[i], -1))
                        {
                            found = true; break;
                        }
                    if (patternNode.Inputs[i].Type == SymbolType.BidirectionalEdge && !found)
                    {
                        for (int j = 0; j < consideringNode.Outputs.Count; j++)
                            if (MatchGraphEdgeAsCellReversed(consideringNode.Outputs[j], patternNode.Inputs[i], -1))
                            {
                                found = true; break;
                            }
                    }
                    // No graph edge at this node can stand for this pattern input, so the cell
                    // does not match.
                    if (!found) return false;
                }
            }

            // Every unvisited pattern edge at this symbol found a matching graph edge.
            return true;
        }
        #endregion
    }
}
