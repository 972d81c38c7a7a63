using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using PhantomGrammar.Utils;

namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// A set of rewrite rules with an alphabet and a start expression.
    /// A grammar file (.grm) has one entry per line, in the style of the generation-system file:
    /// <code>
    /// type: TILEMAP
    /// alphabet: water(fill=#2850B4) grass(fill=#50B432)
    /// start: TILEMAP 8 8 water
    /// rule: seed(max=1) = water > grass
    /// </code>
    /// type comes before the rules; the flags findOnlyOneOption, trackNonTerminals, checkCollisions and
    /// stayWithinBounds are written as "flag: true". Empty lines and lines starting with # are skipped.
    /// </summary>
    public class Grammar
    {
        public ExpressionType Type;
        public GenerationModule Context;
        public string FileName = "";
        public Expression Alphabet;
        public Expression StartExpression;
        public List<Rule> Rules;
        public List<Symbol.Member> MembersToAdd;
        public Symbol.Member ExecutionFilter = Symbol.EmptyMember;
        public Vector2 Bounds;
        public bool FindOnlyOneOption;
        public bool TrackNonTerminals;
        public bool CheckCollisions;
        public bool StayWithinBounds;

        private int iterations;
        private int maxIterations;

        public Grammar(ExpressionType type, GenerationModule context)
        {
            Type = type;
            Context = context;
            Alphabet = new Expression(context, type);
            Alphabet.IsAlphabet = true;
            StartExpression = new Expression(context, type);
            Rules = new List<Rule>();
            MembersToAdd = new List<Symbol.Member>();
        }

        /// <summary>
        /// Reads a grammar file; errors go to the context's errors.
        /// </summary>
        public void Open(string fileName)
        {
            FileName = fileName;
            if (!File.Exists(fileName))
            {
                Context.Errors.Add("Grammar file not found '" + fileName + "'.");
                return;
            }

            Rules.Clear();
            foreach (string line in File.ReadAllLines(fileName))
            {
                int colon = line.IndexOf(": ");
                string key = colon > 0 ? line.Substring(0, colon) : line.Trim();
                string value = colon > 0 ? line.Substring(colon + 2).Trim() : "";
                switch (key)
                {
                    case "":
                        break;
                    case "type":
                        Type = (ExpressionType)Enum.Parse(typeof(ExpressionType), value, true);
                        break;
                    case "alphabet":
                        Alphabet = new Expression(Context, Type);
                        Alphabet.Parse(value);
                        Alphabet.ClearReplaceIDs();
                        Alphabet.IsAlphabet = true;
                        break;
                    case "start":
                        StartExpression = new Expression(Context, Type);
                        StartExpression.Parse(value);
                        StartExpression.ClearReplaceIDs();
                        break;
                    case "rule":
                        int errors = Context.Errors.Count;
                        Rule rule = new Rule(this, value);
                        if (Context.Errors.Count == errors)
                        {
                            Rules.Add(rule);
                        }
                        break;
                    case "findOnlyOneOption":
                        FindOnlyOneOption = value == "true";
                        break;
                    case "trackNonTerminals":
                        TrackNonTerminals = value == "true";
                        break;
                    case "checkCollisions":
                        CheckCollisions = value == "true";
                        break;
                    case "stayWithinBounds":
                        StayWithinBounds = value == "true";
                        break;
                    default:
                        if (!key.StartsWith("#"))
                        {
                            Context.Errors.Add("Unknown line in grammar file '" + fileName + "': " + line);
                        }
                        break;
                }
            }
            Prepare();
        }

        /// <summary>
        /// Resets all rules: executions left (max=), probabilities and applications of their right hands.
        /// </summary>
        public void Prepare()
        {
            for (int i = 0; i < Rules.Count; i++)
            {
                Rules[i].Prepare();
            }
        }

        public List<Rule> FindRules(string name)
        {
            List<Rule> result = new List<Rule>();
            for (int i = 0; i < Rules.Count; i++)
            {
                if (Rules[i].Name == name)
                {
                    result.Add(Rules[i]);
                }
            }
            return result;
        }

        public void SetMembersToAdd(Instruction instruction, int firstParameter)
        {
            MembersToAdd = new List<Symbol.Member>();
            for (int i = firstParameter; i < instruction.Parameters.Count; i++)
            {
                if (instruction.Parameters[i] is Symbol.Member)
                {
                    MembersToAdd.Add((Symbol.Member)instruction.Parameters[i]);
                }
            }
        }

        public int GetProgress()
        {
            if (maxIterations <= 0)
            {
                return 100;
            }
            return Math.Min(100, iterations * 100 / maxIterations);
        }

        public int[] GetRandomSet(int count, Random random)
        {
            return Misc.RandomSet(count, random);
        }

        /// <summary>
        /// Applies single rewrites until no rule applies or maxIterations is reached. Null rules means all rules.
        /// </summary>
        public void Execute(Expression expression, int maxIterations, List<Rule> rules)
        {
            Run(expression, maxIterations, rules, Iterate);
        }

        /// <summary>
        /// Rewrites all symbols in parallel, maxIterations times or until no rule applies.
        /// </summary>
        public void ExecuteLSystem(Expression expression, int maxIterations, List<Rule> rules)
        {
            Run(expression, maxIterations, rules, IterateLSystem);
        }

        /// <summary>
        /// Rewrites the expression as a cellular automaton, maxIterations steps or until no cell changes.
        /// </summary>
        public void ExecuteCellular(Expression expression, int maxIterations, List<Rule> rules)
        {
            Run(expression, maxIterations, rules, IterateCellular);
        }

        /// <summary>
        /// Repeats the step until it changes nothing, maxIterations is reached or the system is asked to abort.
        /// </summary>
        private void Run(Expression expression, int maxIterations, List<Rule> rules, Func<Expression, List<Rule>, bool> iterate)
        {
            Prepare();
            this.maxIterations = maxIterations;
            for (iterations = 0; iterations < maxIterations && !Context.Context.RequestAbort && iterate(expression, rules); iterations++)
            {
            }
            iterations = maxIterations;
        }

        /// <summary>
        /// One rewrite: among the rules of the lowest execution step that can be applied, one transformation
        /// is picked by probability and applied. Returns true if a rule was applied.
        /// </summary>
        public bool Iterate(Expression expression, List<Rule> rules)
        {
            return Apply(expression, rules, null);
        }

        public bool ApplyARule(List<Rule> rules, Expression target)
        {
            return Iterate(target, rules);
        }

        /// <summary>
        /// One parallel step: every symbol present at the start is rewritten at most once.
        /// </summary>
        public bool IterateLSystem(Expression expression, List<Rule> rules)
        {
            HashSet<Symbol> done = new HashSet<Symbol>();
            bool applied = false;
            while (Apply(expression, rules, done))
            {
                applied = true;
            }
            return applied;
        }

        /// <summary>
        /// One cellular step: for every cell a transformation starting there is chosen on the state
        /// before the step, then all are applied, last to first, so that a change of length leaves the cells before it in place.
        /// </summary>
        public bool IterateCellular(Expression expression, List<Rule> rules)
        {
            List<Transformation> chosen = new List<Transformation>();
            List<Rule> candidates = GetCandidates(expression, rules);
            Symbol[] cells = expression.Symbols.ToArray();

            expression.ClearReplaceIDs();
            for (int i = 0; i < cells.Length; i++)
            {
                List<Transformation> options = new List<Transformation>();
                for (int j = 0; j < candidates.Count && options.Count == 0; )
                {
                    int step = candidates[j].ExecutionStep;
                    for (; j < candidates.Count && candidates[j].ExecutionStep == step; j++)
                    {
                        options.AddRange(candidates[j].GetPossibleTransformations(cells[i], expression, true));
                        expression.ClearReplaceIDs();
                    }
                    options.RemoveAll(t => t.CalculatedProbability <= 0);
                }
                if (options.Count > 0)
                {
                    chosen.Add(Pick(options));
                }
            }

            for (int i = chosen.Count - 1; i >= 0; i--)
            {
                if (chosen[i].Rule.ExecutionsLeft != 0 && expression.Transform(chosen[i]))
                {
                    chosen[i].AfterTransformation(expression);
                }
                expression.ClearReplaceIDs();
            }
            return chosen.Count > 0;
        }

        /// <summary>
        /// The rules that may run now, ordered by execution step: those passing the module's filter
        /// (part of the rule name) and whose condition (con=) holds.
        /// </summary>
        private List<Rule> GetCandidates(Expression expression, List<Rule> rules)
        {
            List<Rule> candidates = new List<Rule>();
            foreach (Rule rule in rules != null ? rules : Rules)
            {
                if (Context.ExecutionFilter != "" && !rule.Name.Contains(Context.ExecutionFilter))
                {
                    continue;
                }
                if (rule.Condition != null && rule.Condition != "" && !true.Equals(Evaluator.Evaluate(rule.Condition, Context, expression)))
                {
                    continue;
                }
                candidates.Add(rule);
            }
            candidates.Sort((a, b) => a.ExecutionStep.CompareTo(b.ExecutionStep));
            return candidates;
        }

        /// <summary>
        /// Finds the transformations of the lowest step that has any (leaving out those touching a symbol in
        /// done, if given), applies one and returns true; false if none applies.
        /// </summary>
        private bool Apply(Expression expression, List<Rule> rules, HashSet<Symbol> done)
        {
            List<Rule> candidates = GetCandidates(expression, rules);

            expression.ClearReplaceIDs();
            for (int i = 0; i < candidates.Count; )
            {
                List<Transformation> options = new List<Transformation>();
                int step = candidates[i].ExecutionStep;
                for (; i < candidates.Count && candidates[i].ExecutionStep == step; i++)
                {
                    options.AddRange(candidates[i].GetPossibleTransformations(expression));
                    expression.ClearReplaceIDs();
                }
                options.RemoveAll(t => t.CalculatedProbability <= 0 || (done != null && Touches(expression, t, done)));

                while (options.Count > 0)
                {
                    Transformation transformation = Pick(options);
                    options.Remove(transformation);
                    if (expression.Transform(transformation))
                    {
                        transformation.AfterTransformation(expression);
                        if (done != null)
                        {
                            for (int j = 0; j < expression.Symbols.Count; j++)
                            {
                                if (expression.Symbols[j].ReplaceID >= 0)
                                {
                                    done.Add(expression.Symbols[j]);
                                }
                            }
                        }
                        expression.ClearReplaceIDs();
                        return true;
                    }
                    expression.ClearReplaceIDs();
                }
            }
            return false;
        }

        private static bool Touches(Expression expression, Transformation transformation, HashSet<Symbol> done)
        {
            bool touches = false;
            expression.MarkForTransformation(transformation);
            for (int i = 0; i < expression.Symbols.Count && !touches; i++)
            {
                touches = expression.Symbols[i].ReplaceID >= 0 && done.Contains(expression.Symbols[i]);
            }
            expression.ClearReplaceIDs();
            return touches;
        }

        private Transformation Pick(List<Transformation> options)
        {
            float total = 0;
            for (int i = 0; i < options.Count; i++)
            {
                total += options[i].CalculatedProbability;
            }
            float r = (float)Context.Random.NextDouble() * total;
            for (int i = 0; i < options.Count; i++)
            {
                r -= options[i].CalculatedProbability;
                if (r < 0)
                {
                    return options[i];
                }
            }
            return options[options.Count - 1];
        }
    }
}
