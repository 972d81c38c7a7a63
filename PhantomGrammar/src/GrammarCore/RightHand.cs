/*
 * Holds one alternative replacement of a rule: the expression put in place of the rule's left
 * side, its selection probability, an optional limit on how often it may be applied, and a script
 * to run after applying it. It is built either from a ready Expression or by parsing a
 * "{name(members) = expression > script}" string, and ToString writes that same form back, which
 * is how Clone copies it. Prepare resets the per-derivation counters from the parsed settings, and
 * ApplyInstruction lets script instructions adjust them afterwards.
 */
using System.Text;
using Phantom.Utils;

namespace PhantomGrammar.GrammarCore
{
    public class RightHand
    {
        public Expression Expression;
        public readonly Rule Rule;
        public readonly int ID;
        /// <summary>
        /// Kept as text and evaluated only in Prepare, so it may be an expression; empty means
        /// unlimited.
        /// </summary>
        public string MaxApplications = "";
        /// <summary>
        /// Applications remaining in the current derivation; -1 means unlimited, and Prepare sets
        /// it.
        /// </summary>
        internal int ApplicationsLeft = -1;
        public float Probability = 1;
        /// <summary>
        /// Working probability that script instructions change; Prepare resets it to Probability.
        /// </summary>
        public float CurrentProbability = 1;
        public int Width = 1;
        public int Height = 1;
        public string PostApplicationScript = "";

        public RightHand(Rule parent, Expression definition)
        {
            Rule = parent;
            // The index this hand gets once the caller appends it to the parent's Right list, as
            // the rule constructors do right after creating it.
            ID = Rule.Right.Count;
            // Inherited width and height are replaced by the expression's own size just below.
            ParseRule(parent);
            Expression = definition;
            Width = definition.Width;
            Height = definition.Height;
        }

        public RightHand(Rule parent, string definition)
        {
            Rule = parent;
            ID = Rule.Right.Count;
            ParseRule(parent);
            Expression = new Expression(parent.Grammar.Context, Rule.Grammar.Type);
            // Parse also sets Width and Height from the parsed expression.
            Parse(definition);
        }

        /// <summary>
        /// The clone operator. Copies this right hand.
        /// </summary>
        public RightHand Clone()
        {
            // Round-trips through ToString and the string constructor, so the copy gets a newly
            // parsed expression, and its ID is recomputed from the parent's current hand count
            // rather than copied.
            return new RightHand(Rule, ToString());
        }

        public void Parse(string description)
        {
            if (description.Length > 0 && description[0] == '{')
            {                   // Check for advanced rule definition.
                // Drops the first and last characters, so the closing brace must end the string;
                // "{0(prob=0.5) = X}" becomes "0(prob=0.5) = X".
                description = description.Substring(1, description.Length - 2);
            }

            int index = description.IndexOf(" = ");
            string expressionString = "";

            // The name part must start past index zero; its leading ID text is ignored and only
            // the members in parentheses are read, with member failures logged to Context.Errors
            // while parsing continues.
            if (index > 0)
            {
                ParseName(description.Substring(0, index));
                expressionString = description.Substring(index + 3);
            }
            else
                expressionString = description;

            index = expressionString.IndexOf(" > ");
            // The inherited PostApplicationScript is replaced only when a script follows the
            // expression.
            if (index > 0)
            {
                Expression.Parse(expressionString.Substring(0, index));

                expressionString = expressionString.Remove(0, index + 3);
                PostApplicationScript = expressionString;
            }
            else
                Expression.Parse(expressionString);

            this.Width = Expression.Width;
            this.Height = Expression.Height;
        }

        private bool ParseName(string name)
        {
            int index = name.IndexOf('(');
            if (index >= 0)
            {
                // Takes the text between '(' and the last character, which must be ')';
                // "0(prob=0.5, max=3)" yields "prob=0.5, max=3".
                if (!this.ParseMembers(name.Substring(index + 1, name.Length - index - 2)))
                    return false;
            }
            return true;
        }

        private bool ParseMembers(string members)
        {
            int k = 0;
            // Splits on every comma with no quote handling, so member values cannot contain
            // commas; the first failing member is logged and stops the rest.
            for (int i = 0; i < members.Length; i++)
            {
                char c = members[i];
                if (c == ',')
                {
                    if (!ParseMember(members.Substring(k, i - k)))
                    {
                        Rule.Grammar.Context.Errors.Add("Could not parse rule member '" + members.Substring(k, i - k) + "'.");
                        return false;
                    }
                    k = i + 1;
                }
            }
            if (!ParseMember(members.Substring(k, members.Length - k)))
            {
                Rule.Grammar.Context.Errors.Add("Could not parse rule member '" + members.Substring(k, members.Length - k) + "'.");
                return false;
            }
            return true;
        }

        private bool ParseMember(string member)
        {
            string key = "";
            string value = "";

            // A member without '=' fails; unrecognised keys are accepted and ignored.
            int idx = member.IndexOf('=');
            if (idx >= 0)
            {
                key = member.Substring(0, idx).Trim();
                value = member.Substring(idx + 1).Trim();

                if (key == "max")
                    MaxApplications = value;
                if (key == "prob" || key == "probability")
                    return PhantomComponentNotation.TryParse<float>(value, ref Probability);
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Initializer for a right hand of a rule. Is called when the rule's ParseRule function has determined
        /// that a portion of rule is a right hand, which also needs to be parsed.
        /// </summary>
        /// <param name="parent">The rule this right hand belongs to</param>
        public void ParseRule(Rule parent)
        {
            // Inherits size and post-application script from the parent rule; both constructors
            // then override the size from the expression.
            Width = parent.Width;
            Height = parent.Height;
            PostApplicationScript = parent.PostApplicationScript;
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder("{");
            s.Append(ID);
            string x = "";

            // Only non-default settings are written, and the trailing ", " is cut off: Probability
            // 0.5 and MaxApplications "3" on hand 2 give "{2(prob=<value>, max=3) = ...}".
            if (Probability != 1)
                x += "prob=" + PhantomComponentNotation.ValueToString(Probability) + ", ";
            if (MaxApplications != "")
                x += "max=" + MaxApplications + ", ";

            if (x != "")
                s.Append("(" + x.Remove(x.Length - 2) + ")");

            s.Append(" = " + Expression.ToString());
            if (this.PostApplicationScript.Length > 0)
                s.Append(" > " + PostApplicationScript + "}");
            else
                s.Append("}");
            
            return s.ToString();
        }

        public void ChangeWidth(int v)
        {
            // Pads with the label of the alphabet's first symbol, so the alphabet must not be
            // empty.
            ChangeWidth(v, Rule.Grammar.Alphabet.Symbols[0].Label);
        }

        public void ChangeWidth(int v, string label)
        {
            Expression.ChangeWidth(v, label);
            this.Width = v;
        }

        public void ChangeHeight(int v)
        {
            ChangeHeight(v, Rule.Grammar.Alphabet.Symbols[0].Label);
        }

        public void ChangeHeight(int v, string label)
        {
            Expression.ChangeHeight(v, label);
            this.Height = v;
        }

        /// <summary>
        /// Make the right hand ready for applying a new derivation.
        /// </summary>
        public void Prepare()
        {
            // Each call re-evaluates MaxApplications in the grammar context, and the cast
            // truncates the result to an int.
            this.CurrentProbability = Probability;
            if (this.MaxApplications != "")              // Check if there are limited amounts of executions.
                ApplicationsLeft = (int)Evaluator.Evaluate(this.MaxApplications, Rule.Grammar.Context);
            else
                ApplicationsLeft = -1;
        }

        /// <summary>
        /// Applies a modification instruction to this right hand.
        /// </summary>
        /// <param name="instruction">The instruction that needs to be applied</param>
        /// <returns>Returns true if the instruction belonged to this tag, false if it is incompatible with a right hand.</returns>
        internal bool ApplyInstruction(Instruction instruction)
        {
            float f = 0;
            int i = 0;

            switch (instruction.Name)
            {
                case "MultiplyProbability":
                    // Recognised names return true even when the parameter is missing or not
                    // numeric, so the instruction is consumed with no effect and not passed on.
                    if (instruction.Parameters.Count == 1 && Instruction.ParamToFloat(instruction.Parameters[0], ref f))
                        this.CurrentProbability *= f;
                    return true;
                case "IncrementProbability":
                    if (instruction.Parameters.Count == 1 && Instruction.ParamToFloat(instruction.Parameters[0], ref f))
                        this.CurrentProbability += f;
                    return true;
                case "IncrementApplications":
                    // Counters change only when applications are limited, so -1 stays unlimited,
                    // and they are clamped at zero: with 2 left, DecrementApplications(5) gives 0.
                    if (instruction.Parameters.Count == 1 && this.ApplicationsLeft >= 0 && Instruction.ParamToInt(instruction.Parameters[0], ref i))
                        this.ApplicationsLeft = System.Math.Max(0, this.ApplicationsLeft + i);
                    return true;
                case "DecrementApplications":
                    if (instruction.Parameters.Count == 1 && this.ApplicationsLeft >= 0 && Instruction.ParamToInt(instruction.Parameters[0], ref i))
                        this.ApplicationsLeft = System.Math.Max(0, this.ApplicationsLeft - i);
                    return true;
            }

            // Returning false lets ExecuteScript offer the instruction to the expression next.
            return false;
        }
    }
}
