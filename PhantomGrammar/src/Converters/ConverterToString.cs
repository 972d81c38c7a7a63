/*
 * Turns graph, Voronoi and shape expressions into String expressions, and builds recipe
 * expressions whose symbols are instruction calls. ConvertToString and
 * ConvertDirectedGraphToString record a syntax error on bad arguments but still convert. The
 * recipe builders return the input unchanged instead. Graph and shape conversions retype the given
 * expression in place. The directed-graph conversion copies nodes, in depth-first order from a
 * node with no inputs, into a new expression, using each symbol's Mark as the visited flag. Recipe
 * builders produce new String expressions and leave edges and unmatched symbols out.
 */
using System;
using System.Collections.Generic;
using PhantomGrammar.GrammarCore;
using Microsoft.Xna.Framework;
using PhantomGrammar.Voronoi;
using Phantom.Utils;

namespace PhantomGrammar.Converters
{
    public static class ConverterToString
    {
        public static Expression ConvertToString(Expression expression, List<object> parameters)
        {
            bool includeEdges = false;
            // The flag is optional. No parameter keeps false, one parameter must parse as a bool,
            // and more than one is an error. In every error case the conversion below still runs.
            if ((parameters.Count == 1 && !Instruction.ParamToBool(parameters[0], ref includeEdges)) || parameters.Count > 1)
            {
                expression.Context.Errors.Add("Syntax Error: use ConvertToString(bool includeEdges = false).");
            }

            // String, TileMap and None expressions come back unchanged. Graph and Voronoi go
            // through GraphToString, and shapes are only retyped.
            switch (expression.Type)
            {
                case ExpressionType.None:
                case ExpressionType.String:
                case ExpressionType.TileMap:
                    return expression;
                case ExpressionType.Graph:
                case ExpressionType.Voronoi:
                    return GraphToString(expression, includeEdges);
                case ExpressionType.Shape:
                    return ShapeToString(expression);
            }

            return expression;
        }

        public static Expression ConvertDirectedGraphToString(Expression expression, List<object> parameters)
        {
            bool includeEdges = false;
            if ((parameters.Count == 1 && !Instruction.ParamToBool(parameters[0], ref includeEdges)) || parameters.Count > 1)
            {
                expression.Context.Errors.Add("Syntax Error: use ConvertDirectedGraphToString(bool includeEdges = false).");
            }

            return DirectedGraphToString(expression, includeEdges);
        }

        private static Expression ShapeToString(Expression expression)
        {
            expression.Type = ExpressionType.String;

            // Retypes every symbol to String in place; unlike GraphToString, nothing is removed.
            for (int i = expression.Symbols.Count - 1; i >= 0; i--)
            {
                expression.Symbols[i].Type = SymbolType.String;
            }

            return expression;
        }

        private static Expression GraphToString(Expression expression, bool includeEdges)
        {
            expression.Type = ExpressionType.String;

            // Walks backwards so that RemoveAt never shifts a symbol that has not been visited
            // yet.
            for (int i = expression.Symbols.Count - 1; i >= 0; i--)
            {
                if (!includeEdges && expression.Symbols[i].IsEdge())
                {
                    expression.Symbols.RemoveAt(i);
                }
                else
                {
                    expression.Symbols[i].Type = SymbolType.String;
                }
            }
           
            // Runs after the removals so that symbol indices match their new positions in the
            // list.
            expression.SetIndices();

            return expression;
        }

        private static Expression DirectedGraphToString(Expression expression, bool includeEdges)
        {
            Symbol start = null;

            // Inputs must exist before the search. The search picks the last node in list order
            // that has no incoming edge. A graph where every node has an input, such as a single
            // cycle, gets an error and is returned unchanged.
            expression.CreateInputsAndOutputs();
            for (int i = expression.Symbols.Count - 1; i >= 0; i--)
            {
                if (!expression.Symbols[i].IsEdge() && expression.Symbols[i].Inputs.Count == 0)
                {
                    start = expression.Symbols[i];
                    break;
                }
            }

            if (start == null)
            {
                expression.Context.Errors.Add("Error: No start node found for this directed graph.");
                return expression;
            }

            Expression graph = new Expression(expression.Context, ExpressionType.String);

            // DepthFirstGraphToString uses Mark as its visited flag, so marks are reset before the
            // walk.
            expression.ClearMarks();

            DepthFirstGraphToString(start, graph, includeEdges);
            graph.ClearMarks();

            // Vertices are cleared on the copies, so the resulting string carries no layout
            // positions.
            for (int i = graph.Symbols.Count - 1; i >= 0; i--)
            {
                graph.Symbols[i].ClearVertices();
            }

            return graph;
        }

        /// <summary>
        /// Pre-order walk: a node is copied when first reached, then each output edge is followed
        /// in order. With edges A→B, A→C and B→C listed in that order, the result is A, B, C. Nodes
        /// unreachable from the start are left out. With includeEdges set, an edge is copied before
        /// its target is checked, so edges into already visited nodes still appear.
        /// </summary>
        private static void DepthFirstGraphToString(Symbol symbol, Expression result, bool includeEdges)
        {
            if (symbol.Mark > 0) return;

            symbol.Mark = 1;

            symbol.Clone(result);

            for (int i = 0; i < symbol.Outputs.Count; i++)
            {
                if (includeEdges)
                {
                    symbol.Outputs[i].Clone(result);
                }

                DepthFirstGraphToString(symbol.Outputs[i].End, result, includeEdges);
            }
        }

        /// <summary>
        /// Each node becomes instruction text. A node whose grammar member is true yields
        /// OpenGrammar("Label.grm") followed by Execute(); any other node yields
        /// IterateRule("Label"). Edges produce nothing.
        /// </summary>
        public static Expression ConvertToRecipe(Expression expression)
        {
            Expression result = new Expression(expression.Context, ExpressionType.String);

            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                if (!expression.Symbols[i].IsEdge())
                {
                    if (expression.Symbols[i].GetMemberValue<bool>("grammar", false))
                    {
                        new Symbol(result, "OpenGrammar(\"" + expression.Symbols[i].Label + ".grm\")", true);
                        new Symbol(result, "Execute()", true);
                    }
                    else
                    {
                        new Symbol(result, "IterateRule(\"" + expression.Symbols[i].Label + "\")", true);
                    }
                }
            }

            return result;
        }

        public static Expression ConvertToFilteredRecipe(Expression expression, List<object> parameters)
        {
            string filter = "";
            bool copyMembers = false;
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref filter) || !Instruction.ParamToBool(parameters[1], ref copyMembers))
            {
                expression.Context.Errors.Add("Syntax Error: use ConvertToFilteredRecipe(string filter, bool addMembers).");
                return expression;
            }

            Expression result = new Expression(expression.Context, ExpressionType.String);

            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                // Any symbol, node or edge, qualifies when it has the filter member. Its value is
                // read as an int (0 when absent) and written out by
                // PhantomComponentNotation.ValueToString. Filter level on a symbol labelled Room
                // gives IterateRule("Room", level==v), where v is that formatted value.
                if (expression.Symbols[i].HasMember(filter))
                {
                    Symbol symbol = new Symbol(result, "IterateRule(\"" + expression.Symbols[i].Label + "\", " + filter + "==" + PhantomComponentNotation.ValueToString(expression.Symbols[i].GetMemberValue<int>(filter, 0)) + ")", true);

                    // Each source member is added to the recipe symbol as a clone, in source
                    // order.
                    if (copyMembers)
                    {
                        for (int j = 0; j < expression.Symbols[i].Members.Count; j++)
                        {
                            symbol.Members.Add(expression.Symbols[i].Members[j].Clone());
                        }
                    }
                }
            }

            return result;
        }

        public static Expression ConvertToContentRecipe(Expression expression, List<object> parameters)
        {
            string filter = "";
            bool copyMembers = false;
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref filter) || !Instruction.ParamToBool(parameters[1], ref copyMembers))
            {
                expression.Context.Errors.Add("Syntax Error: use ConvertToFilteredRecipe(string filter, bool addMembers).");
                return expression;
            }

            expression.CreateInputsAndOutputs();

            Expression result = new Expression(expression.Context, ExpressionType.String);

            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                // Selects symbols whose container is itself top level and carries the filter
                // member. The rule names the contained symbol, but the filter value is read from
                // its container.
                if (expression.Symbols[i].Container != null && expression.Symbols[i].Container.Container == null && expression.Symbols[i].Container.HasMember(filter))
                {
                    Symbol symbol = new Symbol(result, "IterateRule(\"" + expression.Symbols[i].Label + "\", " + filter + "==" + PhantomComponentNotation.ValueToString(expression.Symbols[i].Container.GetMemberValue<int>(filter, 0)) + ")", true);

                    // The members copied are the contained symbol's own, not its container's.
                    if (copyMembers)
                    {
                        for (int j = 0; j < expression.Symbols[i].Members.Count; j++)
                        {
                            symbol.Members.Add(expression.Symbols[i].Members[j].Clone());
                        }
                    }
                }
            }

            return result;
        }
    }
}
