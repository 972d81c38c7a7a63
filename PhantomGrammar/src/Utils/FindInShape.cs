/*
 * Matches symbols given as vertex arrays against the first symbol of a rule's left-hand side, then
 * applies a chosen replacement. The FindShape overloads scan candidate symbols and append one
 * Transformation per eligible right-hand option, optionally filtered by edge-length ratios in
 * CheckResize. Transform clones the replacement symbols into the expression and maps them from the
 * pattern's frame onto the matched symbol by a quad, line or point mapping. It rejects the result
 * if a clone leaves the grammar bounds or overlaps an existing symbol, and removes the matched
 * symbol only on success. The JustAdded flag marks which symbols the mapping and the checks act
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using PhantomGrammar.GrammarCore;
using Phantom.Misc;

namespace PhantomGrammar.Utils
{
    internal static class FindInShape
    {
        /// <summary>
        /// Scans the non-terminal list when the shape keeps one, otherwise every symbol. Each
        /// candidate is tried as a match for the pattern's first symbol, so one call can append
        /// several transformations.
        /// </summary>
        internal static void FindShape(List<Transformation> results, Expression shape, Rule rule, Expression pattern)
        {
            if (shape.NonTerminals != null)
            {
                for (int i = 0; i < shape.NonTerminals.Count; i++)
                {
                    FindShape(results, shape, rule, pattern, shape.NonTerminals[i]);
                }
            }
            else
            {
                for (int i = 0; i < shape.Symbols.Count; i++)
                {
                    FindShape(results, shape, rule, pattern, shape.Symbols[i]);
                }
            }
        }

        /// <summary>
        /// Only the first pattern symbol is compared, with CompareTo's second argument false, and
        /// the vertex counts must agree; CheckResize relies on this when it indexes both vertex
        /// arrays in step. An empty pattern adds nothing.
        /// </summary>
        internal static void FindShape(List<Transformation> results, 
                                        Expression shape, Rule rule, Expression pattern, Symbol startFrom)
        {
            if (pattern.Symbols.Count > 0)
            {
                if (startFrom.CompareTo(pattern.Symbols[0], false) && startFrom.VerticeCount() == pattern.Symbols[0].VerticeCount())
                {
                    // A negative MaxResize or MinResize means that bound is off, and when both are
                    // negative the size check is skipped entirely.
                    if (rule.MaxResize >= 0 || rule.MinResize >= 0)
                    {
                        if (!CheckResize(startFrom, pattern.Symbols[0], rule))
                        {
                            return;
                        }
                    }

                    for (int i = 0; i < rule.Right.Count; i++)
                    {
                        // An option is offered while it has positive probability and applications
                        // remain, or without limit when ApplicationsLeft is -1. Each offered
                        // option becomes its own Transformation carrying its current probability.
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
        }

        /// <summary>
        /// Compares each edge of the match with the same edge of the pattern as the length ratio
        /// match/pattern, and fails if any ratio is above MaxResize or below MinResize, skipping a
        /// negative bound. For example, a pattern edge of 2 against a match edge of 3 gives 1.5,
        /// which fails with MaxResize 1.25. A single vertex has no edge, so the result is true.
        /// </summary>
        internal static bool CheckResize(Symbol match, Symbol pattern, Rule rule)
        {
            float thisSize = 1;
            float otherSize = 1;

            // Edge from vertex 0 to vertex 1, the only edge a two-vertex segment has.
            if (match.VerticeCount() >= 2) 
            {
                Vector2 v = match.Vertices[0] - match.Vertices[1];
                otherSize = v.Length();
                v = pattern.Vertices[0] - pattern.Vertices[1];
                thisSize = v.Length();

                if (rule.MaxResize >= 0 && (otherSize / thisSize) > rule.MaxResize)
                {
                    return false;
                }
                if (rule.MinResize >= 0 && (otherSize / thisSize) < rule.MinResize)
                {
                    return false;
                }
            }

            // For three or more vertices the remaining edges i to i+1 are checked, then the
            // closing edge from the last vertex back to vertex 0, so a quad has all four sides
            // compared.
            if (match.VerticeCount() >= 3)
            {
                for (int i = 1; i < match.VerticeCount() - 1; i++)
                {
                    Vector2 v = match.Vertices[i] - match.Vertices[i + 1];
                    otherSize = v.Length();
                    Vector2 v2 = pattern.Vertices[i] - pattern.Vertices[i + 1];
                    thisSize = v2.Length();

                    if (rule.MaxResize >= 0 && (otherSize / thisSize) > rule.MaxResize)
                    {
                        return false;
                    }
                    if (rule.MinResize >= 0 && (otherSize / thisSize) < rule.MinResize)
                    {
                        return false;
                    }
                }
                Vector2 vec = match.Vertices[match.VerticeCount() - 1] - match.Vertices[0];
                otherSize = vec.Length();
                thisSize = (pattern.Vertices[match.VerticeCount() - 1] - pattern.Vertices[0]).Length();
                if (rule.MaxResize >= 0 && (otherSize / thisSize) > rule.MaxResize)
                {
                    return false;
                }
                if (rule.MinResize >= 0 && (otherSize / thisSize) < rule.MinResize)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Depth, in coordinate units, that two symbols may overlap along an axis before
        /// CheckCollisions reports a collision.
        /// </summary>
        private static float interpenetrationAllowed = 0.5f;

        /// <summary>
        /// Existence test used without a rule: only single-symbol patterns can match, and any
        /// longer or empty pattern returns false. Unlike the overload above it always scans
        /// Symbols, not NonTerminals.
        /// </summary>
        internal static bool FindShape(Expression shape, Expression pattern)
        {
            if (pattern.Symbols.Count == 1)
            {
                for (int i = 0; i < shape.Symbols.Count; i++)
                {
                    if (shape.Symbols[i].VerticeCount() == pattern.Symbols[0].VerticeCount()
                        && shape.Symbols[i].CompareTo(pattern.Symbols[0], false))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool Transform(Expression expression, Transformation transformation)
        {
            // n is the symbol count before cloning; the later steps treat indices from n onward as
            // this call's clones, and the RemoveRange on rejection drops exactly that many.
            int n = expression.Symbols.Count;
            Symbol match = expression.Symbols[transformation.StartIndex];
            Symbol pattern = transformation.Rule.Left.Symbols[0];
            // Clearing old flags first makes JustAdded mark only this call's clones, since the
            // mapping helpers transform every symbol carrying the flag.
            expression.ClearJustAdded();

            for (int i = 0; i < transformation.ReplaceWith.Expression.Symbols.Count; i++)
            {
                Symbol s = transformation.ReplaceWith.Expression.Symbols[i].Clone(expression);
                s.JustAdded = true;
            }

            // The mapping is chosen by the pattern's vertex count: four gives a quad-to-quad
            // mapping, two a similarity from segment to segment, one a translation. Any other
            // count leaves the clones at their pattern coordinates.
            if (pattern.VerticeCount() == 4)
            {
                DoQuadTransformation(pattern.Vertices, match.Vertices, expression);
            }
            if (pattern.VerticeCount() == 2)
            {
                DoLineTransformation(pattern.Vertices, match.Vertices, expression);
            }
            if (pattern.VerticeCount() == 1)
            {
                DoPointTransformation(pattern.Vertices[0], match.Vertices[0], expression);
            }


            // Check that the new shape stays within the bounds and doesn't intersect with the old

            bool intersect = false;

            // Bounds describes a box centred on the origin, so each coordinate must lie within
            // half its width or height; for Bounds (100, 60), X must stay in -50..50 and Y in
            // -30..30. The first vertex outside ends both loops.
            if (transformation.Rule.Grammar.StayWithinBounds)
            {
                for (int i = n; i < expression.Symbols.Count; i++)
                {
                    if (expression.Symbols[i].JustAdded)
                    {
                        for (int j = 0; j < expression.Symbols[i].VerticeCount(); j++)
                        {
                            if (expression.Symbols[i].Vertices[j].X < transformation.Rule.Grammar.Bounds.X * -0.5f ||
                                expression.Symbols[i].Vertices[j].X > transformation.Rule.Grammar.Bounds.X * 0.5f ||
                                expression.Symbols[i].Vertices[j].Y < transformation.Rule.Grammar.Bounds.Y * -0.5f ||
                                expression.Symbols[i].Vertices[j].Y > transformation.Rule.Grammar.Bounds.Y * 0.5f)
                            {
                                intersect = true;
                                break;
                            }
                        }
                    }
                    if (intersect)
                    {
                        break;
                    }
                }
            }


            // Only clones with three or more vertices are tested, and only against original
            // symbols that also have three or more, skipping the matched symbol because it is
            // about to be removed. Clones are not tested against one another.
            if (!intersect && transformation.Rule.Grammar.CheckCollisions)
            {
                for (int i = n; i < expression.Symbols.Count; i++)
                {
                    if (expression.Symbols[i].JustAdded)
                    {
                        if (expression.Symbols[i].VerticeCount() >= 3)
                        {
                            for (int j = 0; j < n; j++)
                            {
                                if (j != transformation.StartIndex)
                                {
                                    if (expression.Symbols[j].VerticeCount() >= 3)
                                    {
                                        intersect = CheckCollisions(expression.Symbols[i], expression.Symbols[j]);
                                        if (intersect)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            if (intersect)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            

            // On rejection the expression keeps only its earlier symbols, the matched one
            // included.
            if (intersect)
            {
                expression.Symbols.RemoveRange(n, transformation.ReplaceWith.Expression.Symbols.Count);
                return false;
            }

            // The clones occupy indices from n on, past the matched symbol, so this removal shifts
            // them down by one; SetIndices runs afterwards, once the final order is known.
            expression.Symbols.RemoveAt(transformation.StartIndex);
            expression.SetIndices();

            return true;
        }

        /// <summary>
        /// Returns the interval of the symbol's vertices along the axis, with min in X and max in
        /// Y. With no vertices it returns (float.MaxValue, float.MinValue), an empty interval.
        /// </summary>
        private static Vector2 Project(Symbol node, Vector2 normal)
        {
            Vector2 projection = new Vector2(float.MaxValue, float.MinValue); //min, max
            int n = node.VerticeCount();
            for (int i = 0; i < n; ++i)
            {
                float p = Vector2.Dot(node.Vertices[i], normal);
                projection.X = Math.Min(projection.X, p);
                projection.Y = Math.Max(projection.Y, p);
            }
            return projection;
        }

        /// <summary>
        /// Separating-axis test: each edge of a, then each edge of b, yields an axis, and both
        /// symbols are projected onto it. s and f measure the overlap from each side; if either is
        /// at most interpenetrationAllowed on any axis, the symbols count as apart. For example,
        /// intervals [0, 2] and [1.7, 5] give s = 0.3, so there is no collision. The result is true
        /// only when every axis overlaps by more than 0.5.
        /// </summary>
        private static bool CheckCollisions(Symbol a, Symbol b)
        {
            float s = 0;   // the small overlap
            float f = 0;   // the long overlap

            int na = a.VerticeCount();
            int nb = b.VerticeCount();

            for (int i = 0; i < na; ++i)
            {
                // The modulo closes the loop so the last edge runs back to vertex 0.
                Vector2 n = a.Vertices[(i + 1) % na] - a.Vertices[i];
                n = n.LeftPerproduct().Normalized();
                Vector2 projA = Project(a, n);
                Vector2 projB = Project(b, n);

                s = projA.Y - projB.X;
                f = -(projA.X - projB.Y);

                if (s <= interpenetrationAllowed || f <= interpenetrationAllowed)
                {
                    return false;
                }
            }

            for (int i = 0; i < nb; ++i)
            {
                Vector2 n = b.Vertices[(i + 1) % nb] - b.Vertices[i];
                n = n.LeftPerproduct().Normalized();
                Vector2 projA = Project(a, n);
                Vector2 projB = Project(b, n);

                // Same measures with the roles of a and b swapped, since the axis now comes from
                // b.
                s = projB.Y - projA.X;
                f = -(projB.X - projA.Y);

                if (s <= interpenetrationAllowed || f <= interpenetrationAllowed)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps the pattern's four vertices onto the match's four and applies that mapping to every
        /// vertex of the symbols flagged JustAdded. Vertices with a NaN X are left as they are.
        /// </summary>
        private static void DoQuadTransformation(Vector2[] source, Vector2[] destination, Expression expression)
        {
            QuadToQuadMatrix quadToQuadMatrix = new QuadToQuadMatrix(source, destination);

            for (int j = 0; j < expression.Symbols.Count; j++)
            {
                if (expression.Symbols[j].JustAdded)
                {
                    for (int n = 0; n < expression.Symbols[j].Vertices.Length; n++)
                    {
                        if (!float.IsNaN(expression.Symbols[j].Vertices[n].X))
                        {
                            expression.Symbols[j].Vertices[n] =
                                quadToQuadMatrix.TransfromVector(expression.Symbols[j].Vertices[n]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Carries the pattern segment onto the matched segment: move the source midpoint to the
        /// origin, scale by the length ratio, rotate by the difference in direction, then move to
        /// the destination midpoint. XNA composes row-vector matrices left to right, so this is
        /// also the order applied. For source (0,0)-(2,0) and a destination of length 4, scale is 2
        /// and the source midpoint (1,0) lands on the destination midpoint.
        /// </summary>
        private static void DoLineTransformation(Vector2[] source, Vector2[] destination, Expression expression)
        {
            float angle2 = (destination[1] - destination[0]).Angle() - (source[1] - source[0]).Angle();
            Vector2 midPointDestination = (destination[0] + destination[1]) * 0.5f;
            Vector2 midPointSource = (source[0] + source[1]) * 0.5f;

            float scale = (destination[1] - destination[0]).Length() / (source[1] - source[0]).Length();

            Matrix A = Matrix.Identity;
            A *= Matrix.CreateTranslation(-midPointSource.X, -midPointSource.Y, 0);
            A *= Matrix.CreateScale(scale, scale, 1);
            A *= Matrix.CreateRotationZ(angle2);
            A *= Matrix.CreateTranslation(midPointDestination.X, midPointDestination.Y, 0);

            for (int j = 0; j < expression.Symbols.Count; j++)
            {
                if (expression.Symbols[j].JustAdded)
                {
                    for (int n = 0; n < expression.Symbols[j].Vertices.Length; n++)
                    {
                        if (!float.IsNaN(expression.Symbols[j].Vertices[n].X))
                        {
                            Vector3 v = new Vector3(
                                expression.Symbols[j].Vertices[n].X, 
                                expression.Symbols[j].Vertices[n].Y, 
                                0);
                            v = Vector3.Transform(v, A);

                            expression.Symbols[j].Vertices[n].X = v.X;
                            expression.Symbols[j].Vertices[n].Y = v.Y;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With the rotation fixed at zero, the two translations combine into a shift by
        /// destination minus source; source (1,1) and destination (4,2) move each flagged vertex by
        /// (3,1). Vertices with a NaN X are skipped.
        /// </summary>
        private static void DoPointTransformation(Vector2 source, Vector2 destination, Expression expression)
        {
            float angle2 = 0;

            Matrix A = Matrix.Identity;
            A *= Matrix.CreateTranslation(destination.X, destination.Y, 0);
            A *= Matrix.CreateRotationZ(angle2);
            A *= Matrix.CreateTranslation(-source.X, -source.Y, 0);

            for (int j = 0; j < expression.Symbols.Count; j++)
            {
                if (expression.Symbols[j].JustAdded)
                {
                    for (int n = 0; n < expression.Symbols[j].Vertices.Length; n++)
                    {
                        if (!float.IsNaN(expression.Symbols[j].Vertices[n].X))
                        {
                            Vector3 v = new Vector3(expression.Symbols[j].Vertices[n].X, expression.Symbols[j].Vertices[n].Y, 0);
                            v = Vector3.Transform(v, A);

                            expression.Symbols[j].Vertices[n].X = v.X;
                            expression.Symbols[j].Vertices[n].Y = v.Y;
                        }
                    }
                }
            }
        }

    }


}
