/*
 * Matches a pattern as a run of consecutive symbols in a linear expression, comparing with
 * CompareTo's second argument true. The FindString overloads either report whether the pattern
 * occurs anywhere, or append one Transformation per eligible right-hand option at each start that
 * also passes the grammar's execution filter. MarkForTransformation later copies the pattern's
 * ReplaceID values onto the matched run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammar.Utils
{
    internal static class FindInString
    {
        internal static bool FindString(Expression str, Expression pattern)
        {
            for (int i = 0; i < str.Symbols.Count; i++)
            {
                if (Match(str, pattern, str.Symbols[i]))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void FindString(List<Transformation> results, Expression str, 
                                        Rule rule, Expression pattern)
        {
            for (int i = 0; i < str.Symbols.Count; i++)
            {
                FindString(results, str, rule, pattern, str.Symbols[i]);
            }
        }

        internal static void FindString(List<Transformation> results, Expression str,
                                        Rule rule, Expression pattern, Symbol startFrom)
        {
            bool match = true;
            match = startFrom.CheckFilter(rule.Grammar.ExecutionFilter) && Match(str, pattern, startFrom);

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
                                                        rule.Right[i], rule.Right[i].CurrentProbability));
                    }
                }
            }
        }

        /// <summary>
        /// Walks the pattern from startFrom.Index; a run that would pass the end of the string
        /// fails, and an empty pattern matches at every start.
        /// </summary>
        private static bool Match(Expression str, Expression pattern, Symbol startFrom)
        {
            bool match = true;
            for (int j = 0; j < pattern.Symbols.Count; j++)
            {
                if (startFrom.Index + j >= str.Symbols.Count ||
                    !str.Symbols[startFrom.Index + j].CompareTo(pattern.Symbols[j], true))
                {
                    match = false;
                    break;
                }
            }
            return match;
        }

        /// <summary>
        /// Expects the run found at StartIndex to still be in place, since it writes one symbol per
        /// pattern symbol without a range check.
        /// </summary>
        internal static void MarkForTransformation(Expression str, Expression left, Transformation transformation)
        {
            for (int i = 0; i < left.Symbols.Count; i++)
            {
                str.Symbols[transformation.StartIndex + i].ReplaceID = left.Symbols[i].ReplaceID;
            }
        }
    }
}
