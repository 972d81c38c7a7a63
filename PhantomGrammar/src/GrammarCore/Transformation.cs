/*
 * Holds one candidate rewrite: a rule, the right-hand side that replaces the match, and where the
 * match sits, given as a start index, a marked expression or replace IDs. It also carries a
 * probability, orientation and mirroring. After the rewrite is applied, AfterTransformation
 * updates the usage counters, copies the grammar's pending members onto a symbol found in the
 * expression, then runs the post-application scripts. GetFirstNode finds the anchor symbol inside
 * the replacement, and Clone makes an independent record.
 */
using System;
using Phantom.Graphics;
using Phantom.Core;
using Microsoft.Xna.Framework;

namespace PhantomGrammar.GrammarCore
{
    public class Transformation
    {
        public RightHand ReplaceWith;
        public Expression MarkedExpression;

        public Rule Rule;
        public float CalculatedProbability;
        /// <summary>
        /// Set to -1 by the constructors that locate the match through a marked expression or
        /// replace IDs.
        /// </summary>
        public int StartIndex;

        public int Orientation;
        public int Mirrored;

        public int[] ReplaceIDs;

        /// <summary>
        /// Every public constructor funnels here, passing null or -1 for the locators it does not
        /// use, and 0 for orientation and mirroring unless they are given.
        /// </summary>
        private Transformation(Rule rule, int startIndex, int[] replaceIDs, Expression markedExpression, RightHand replaceWith,
            float calculatedProbability, int orientation, int mirrored)
        {
            ReplaceWith = replaceWith;
            this.Rule = rule;
            MarkedExpression = markedExpression;
            CalculatedProbability = calculatedProbability;
            StartIndex = startIndex;
            Orientation = orientation;
            Mirrored = mirrored;
            ReplaceIDs = replaceIDs;
        }

        public Transformation(Rule rule, int startIndex, RightHand replaceWith, float calculatedProbability, int orientation, int mirrored) :
            this(rule, startIndex, null, null, replaceWith, calculatedProbability, orientation, mirrored)
        {
        }

        public Transformation(Rule rule, int startIndex, RightHand replaceWith, float calculatedProbability) :
            this(rule, startIndex, null, null, replaceWith, calculatedProbability, 0, 0)
        {
        }

        public Transformation(Rule rule, Expression markedExpression, RightHand replaceWith, float calculatedProbability) :
            this(rule, -1, null, markedExpression, replaceWith, calculatedProbability, 0, 0)
        {
        }

        public Transformation(Rule rule, int[] replaceIDs, RightHand replaceWith, float calculatedProbability) :
            this(rule, -1, replaceIDs, null, replaceWith, calculatedProbability, 0, 0)
        {
        }

        public void AfterTransformation(Expression expression)
        {
            // Counters drop only while positive, so a counter of 1 becomes 0 and then stays there;
            // zero or negative values are left unchanged.
            if (Rule.ExecutionsLeft > 0)
            {
                Rule.ExecutionsLeft--;
            }

            if (ReplaceWith.ApplicationsLeft > 0)
            {
                ReplaceWith.ApplicationsLeft--;
            }

            if (Rule.Grammar.MembersToAdd.Count > 0)
            {
                Symbol n = null;
                if (expression.Type == ExpressionType.TileMap)
                {
                    // Tile maps use a row-major offset into the rule's area: StartX 2, StartY 1
                    // and Width 5 give replace ID 7.
                    n = expression.FindSymbolByReplaceID(Rule.StartX + Rule.StartY * Rule.Width);
                }
                else
                {
                    n = expression.FindFirstReplaceID();
                }
                // If no symbol carries the sought replace ID, the members are silently not
                // applied.
                if (n != null)
                {
                    for (int i = 0; i < Rule.Grammar.MembersToAdd.Count; i++)
                    {
                        n.SetMember(Rule.Grammar.MembersToAdd[i].ID, Rule.Grammar.MembersToAdd[i].Value);
                    }
                }
            }

            // The replacement's own script runs before the rule's script, and each runs only when
            // its text is non-empty.
            if (ReplaceWith.PostApplicationScript.Length > 0)
            {
                Script.ExecuteScript(ReplaceWith.PostApplicationScript, Rule, ReplaceWith, expression);
            }

            if (Rule.PostApplicationScript.Length > 0)
            {
                Script.ExecuteScript(Rule.PostApplicationScript, Rule, ReplaceWith, expression);
            }
        }

        internal PhantomGrammar.GrammarCore.Symbol GetFirstNode()
        {
            // A nonzero start offset indexes the replacement's symbol list row-major by its own
            // width: StartX 1, StartY 2 and Width 4 select symbol 9.
            if (Rule.StartX != 0 || Rule.StartY != 0)
            {
                if (ReplaceWith.Expression.Symbols.Count > 0)
                {
                    return ReplaceWith.Expression.Symbols[Rule.StartX + Rule.StartY * ReplaceWith.Width];
                }
            }

            // Otherwise the replace ID 0 is tried first, then 1, and the result is null when
            // neither exists.
            PhantomGrammar.GrammarCore.Symbol n = ReplaceWith.Expression.FindSymbolByReplaceID(0);
            if (n == null)
            {
                n = ReplaceWith.Expression.FindSymbolByReplaceID(1);
            }
            if (n == null)
            {
                return null;
            }
            return n;
        }

        internal Transformation Clone()
        {
            // Rule and ReplaceWith stay shared references, MarkedExpression comes from its Clone
            // method, and ReplaceIDs is the same array instance.
            var res = new Transformation(Rule, StartIndex, ReplaceWith, CalculatedProbability, Orientation, Mirrored);
            if (MarkedExpression != null)
            {
                res.MarkedExpression = MarkedExpression.Clone();
            }
            res.ReplaceIDs = ReplaceIDs;
            return res;
        }
    }
}
