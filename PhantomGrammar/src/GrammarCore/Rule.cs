using System.Collections.Generic;
using Phantom.Utils;
using Phantom;

namespace PhantomGrammar.GrammarCore
{
    public class Rule
    {
        public const int CAN_ROTATE = 1;
        public const int CAN_MIRROR_HOR = 2;
        public const int CAN_MIRROR_VER = 4;
        public const int ALL_FLAGS = 255;

        public Expression Left;
        public List<RightHand> Right;
        public readonly Grammar Grammar;
        /// <summary>
        /// The name of the rule.
        /// </summary>
        public string Name;
        /// <summary>
        /// In which order the rules in a grammar are applied. Rules will be aplied in order of execution step.
        /// </summary>
        public int ExecutionStep = 0;
        /// <summary>
        /// Corresponds to 'StartX' in XML. For tile-grams, this is the starting x-coord for the expression.
        /// </summary>
        public int StartX = 0;
        /// <summary>
        /// Corresponds to 'StartY' in XML. For tile-grams, this is the starting y-coord for the expression.
        /// </summary>
        public int StartY = 0;
        /// <summary>
        /// Corresponds to 'GridTransformations' in XML. What structure we should pick random transformations from for grid-rules.
        /// </summary>
        public int GridTransformations = 0;
        /// <summary>
        /// Max amount of applications. Limits how often rules can be used in a grammar.
        /// </summary>
        public string MaxExecutions = "";
        internal int ExecutionsLeft = -1;
        public string Condition = "";
        public int Width = 1;
        public int Height = 1;
        public float MaxResize = -1;
        public float MinResize = -1;
        public string PostApplicationScript = "";

        /// <summary>
        /// The MAIN constructor for Grammar Rules. Either parses the rule from a 
        /// String (common options), or builds one from code.
        /// </summary>
        public Rule(Grammar grammar, string description)
        {
            Grammar = grammar;
            ParseRule(description);
        }

        public Rule(Grammar grammar, string name, Expression left, params Expression[] right)
        {
            this.Grammar = grammar;
            this.Name = name;
            this.Left = left;
            this.Right = new List<RightHand>();

            for (int i = 0; i < right.Length; i++)
                this.Right.Add(new RightHand(this, right[i]));
        }

        public Rule(Grammar grammar, string name, Expression left, List<Expression> right)
        {
            this.Grammar = grammar;
            this.Name = name;
            this.Left = left;
            this.Right = new List<RightHand>();

            foreach (Expression e in right)
                this.Right.Add(new RightHand(this, e));
        }

        /// <summary>
        /// The clone operator. Copies this rule.
        /// </summary>
        public Rule Clone()
        {
            return new Rule(Grammar, ToString());
        }

        public void ParseRule(string description)
        {
            this.Right = new List<RightHand>();
            description = description.Trim();

            int index = description.IndexOf(" = ");
            if (index >= 0)
            {
                if (!this.ParseName(description.Substring(0, index)))
                    this.Grammar.Context.Errors.Add("Error parsing name of rule '" + description + "'.");
                description = description.Remove(0, index + 3);
            }
            else
                Name = "rule" + this.Grammar.Rules.Count;


            index = description.IndexOf(" > ");
            if (index >= 0)
            {
                this.Left = this.ParseHand(description.Substring(0, index));
                description = description.Remove(0, index + 3);
            }
            else
                this.Grammar.Context.Errors.Add("No left, right hand seperator not found in rule '" + description + "'.");

            if (description.IndexOf('{') == -1) // simplistic rule description.
            {
                index = description.IndexOf(" > ");
                if (index >= 0)
                {
                    this.ParseRightHands(description.Substring(0, index));
                    description = description.Remove(0, index + 3);
                    this.ParsePostApplication(description);
                }
                else
                    this.ParseRightHands(description);
            }
            else    // Right hand is too complex to just be defined simply. Parse it as a separate right hand now.
            {
                string[] hands = description.Split('|');
                foreach (string hand in hands)
                    ParseWrappedRightHand(hand.Trim());
            }
        }

        private bool ParseName(string name)
        {
            int index = name.IndexOf('(');
            if (index >= 0)
            {
                if (!this.ParseMembers(name.Substring(index + 1, name.Length - index - 2)))
                    return false;
                this.Name = name.Substring(0, index);
            }
            else
                this.Name = name;
            return true;
        }

        private bool ParseMembers(string members)
        {
            int k = 0;
            bool inQuotes = false;
            for (int i = 0; i < members.Length; i++)
            {
                char c = members[i];
                if (c == '\\')
                    i++;
                else if (c == '"')
                    inQuotes = !inQuotes;
                else if (c == ',' && !inQuotes)
                {
                    if (!ParseMember(members.Substring(k, i - k)))
                    {
                        Grammar.Context.Errors.Add("Could not parse rule member '" + members.Substring(k, i - k) + "'.");
                        return false;
                    }
                    k = i + 1;
                }
            }
            return ParseMember(members.Substring(k, members.Length - k));
        }

        private bool ParseMember(string member)
        {
            string key = "";
            string value = "";

            int idx = member.IndexOf('=');
            if (idx >= 0)
            {
                key = member.Substring(0, idx).Trim();
                value = member.Substring(idx + 1).Trim();

                if (key == "max")
                    MaxExecutions = value;
                if (key == "step")
                    return PhantomComponentNotation.TryParse<int>(value, ref ExecutionStep);
                if (key == "width")
                    return PhantomComponentNotation.TryParse<int>(value, ref Width);
                if (key == "height")
                    return PhantomComponentNotation.TryParse<int>(value, ref Height);
                if (key == "startX")
                    return PhantomComponentNotation.TryParse<int>(value, ref StartX);
                if (key == "startY")
                    return PhantomComponentNotation.TryParse<int>(value, ref StartY);
                if (key == "gt" || key == "transformations" || key == "gridTransformations")
                    return PhantomComponentNotation.TryParse<int>(value, ref GridTransformations);
                if (key == "maxResize")
                    return PhantomComponentNotation.TryParse<float>(value, ref MaxResize);
                if (key == "minResize")
                    return PhantomComponentNotation.TryParse<float>(value, ref MinResize);
                if (key == "con")
                    return PhantomComponentNotation.TryParse<string>(value, ref Condition);
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Takes a String from a Right Hand of a Grammar rule, and parses it for access.
        /// </summary>
        /// <param name="hand">Right hand to be parsed</param>
        /// <returns>Returns an Expression, which represents the parsed right hand.</returns>
        private Expression ParseHand(string hand)
        {
            Expression expression = new Expression(this.Grammar.Context, Grammar.Type);
            expression.Parse(hand);
            expression.AutoSetReplaceIDs();
            return expression;
        }

        private void ParseRightHands(string hands)
        {
            string[] rightHands = hands.Split('|');
            for (int i = 0; i < rightHands.Length; i++)
                this.Right.Add(new RightHand(this, this.ParseHand(rightHands[i].Trim())));
        }

        private void ParseWrappedRightHand(string hand)
        {
            this.Right.Add(new RightHand(this, hand));
        }

        /// <summary>
        /// Parses the post-application script of a rule or right hand.
        /// </summary>
        /// <param name="postApplication">The script.</param>
        private void ParsePostApplication(string postApplication)
        {
            this.PostApplicationScript = postApplication;
        }

        public override string ToString()
        {
            string s = Name;
            string x = "";
            int count = 0;

            if (ExecutionStep != 0)
                x += "step=" + ExecutionStep + ", ";
            if (MaxExecutions != "")
                x += "max=" + MaxExecutions + ", ";
            if (Width > 1)
                x += "width=" + Width + ", ";
            if (Height > 1)
                x += "height=" + Height + ", ";
            if (StartX > 0)
                x += "startX=" + StartX + ", ";
            if (StartY > 0)
                x += "startY=" + StartY + ", ";
            if (GridTransformations > 0)
                x += "gt=" + GridTransformations + ", ";
            if (MaxResize >= 0)
                x += "maxResize=" + PhantomComponentNotation.ValueToString(MaxResize) + ", ";
            if (MinResize >= 0)
                x += "minResize=" + PhantomComponentNotation.ValueToString(MinResize) + ", ";

            if (Condition != null && Condition != "")
                x += "con=" + PhantomComponentNotation.ValueToString(Condition) + ", ";

            if (x != "")
                s += "(" + x.Remove(x.Length - 2) + ")";

            s += " = ";
            if (Left != null)
                s += Left.ToString();

            s += " > ";

            for (count = 0; count < Right.Count; count++)
            {
                s += Right[count].ToString();
                if (count < Right.Count - 1)
                    s += " | ";
            }
            if (this.PostApplicationScript.Length > 0)
                s += " > " + this.PostApplicationScript;

            return s;
        }

        /// <summary>
        /// Finds possible transformations that are valid for this rule. Does NOT apply the transformation.
        /// By default, Pre-conditions are automatically filtered.
        /// </summary>
        /// <param name="expression">The expression in which the rule should be applied.</param>
        public List<Transformation> GetPossibleTransformations(Expression expression)
        {
            if (ExecutionsLeft != 0)
                return expression.FindTransformations(this);
            else
                return new List<Transformation>();
        }

        /// <summary>
        /// Finds possible transformations that are valid for this rule. Does NOT apply the transformation.
        /// By default, Pre-conditions are automatically filtered.
        /// </summary>
        /// <param name="expression">The expression in which the rule should be applied.</param>
        public List<Transformation> GetClosestTransformations(Expression expression)
        {
            int i = Left.Symbols[0].ReplaceID;
            return expression.FindTransformations(this, expression.Symbols[i], false);
        }

        public List<Transformation> GetPossibleTransformations(Symbol startFrom, Expression expression, bool asCellularAutomate)
        {
            if (ExecutionsLeft != 0)
                return expression.FindTransformations(this, startFrom, asCellularAutomate);
            else
                return new List<Transformation>();
        }
        
        /// <summary>
        /// Resets the rule and its right hands to their initial state, allowing it to 
        /// accept changes and prepare for usage.
        /// </summary>
        public void Prepare()
        {
            if (this.MaxExecutions != "")              // Check if there are limited amounts of executions.
                ExecutionsLeft = (int)Evaluator.Evaluate(this.MaxExecutions, Grammar.Context);
            else
                ExecutionsLeft = -1;

            foreach (RightHand hand in Right)
                hand.Prepare();
        }

        public void ChangeHeight(int v)
        {
            Left.ChangeHeight(v, Grammar.Alphabet.Symbols[0].Label);
            for (int i = 0; i < Right.Count; i++)
                Right[i].ChangeHeight(v, Grammar.Alphabet.Symbols[0].Label);

            this.Height = v;
        }

        public void ChangeWidth(int v)
        {
            Left.ChangeWidth(v, Grammar.Alphabet.Symbols[0].Label);
            for (int i = 0; i < Right.Count; i++)
                Right[i].ChangeWidth(v, Grammar.Alphabet.Symbols[0].Label);

            this.Width = v;
        }

        /// <summary>
        /// Applies a modification instruction to this rule.
        /// </summary>
        /// <param name="instruction">The instruction that needs to be applied</param>
        /// <returns>Returns true if the instruction belonged to this tag, false if it is incompatible with a rule.</returns>
        internal bool ApplyInstruction(Instruction instruction)
        {
            float f = 0;
            int i = 0;
            
            switch (instruction.Name)
            {
                case "MultiplyRuleProbability":
                    if (instruction.Parameters.Count != 1 || !Instruction.ParamToFloat(instruction.Parameters[0], ref f))
                        return true;
                    for (int j = 0; j < Right.Count; j++)
                        Right[j].CurrentProbability *= f;
                    return true;
                case "IncrementRuleProbability":
                    if (instruction.Parameters.Count != 1 || !Instruction.ParamToFloat(instruction.Parameters[0], ref f))
                        return true;
                    for (int j = 0; j < Right.Count; j++)
                        Right[j].CurrentProbability += f;
                    return true;
                case "IncrementExecutions":
                    if (instruction.Parameters.Count == 1 && this.ExecutionsLeft >= 0 && Instruction.ParamToInt(instruction.Parameters[0], ref i))
                        this.ExecutionsLeft = System.Math.Max(0, this.ExecutionsLeft + i);
                    return true;
                case "DecrementExecutions":
                    if (instruction.Parameters.Count == 1 && this.ExecutionsLeft >= 0 && Instruction.ParamToInt(instruction.Parameters[0], ref i))
                        this.ExecutionsLeft = System.Math.Max(0, this.ExecutionsLeft - i);
                    return true;
            }

            return false;
        }
    }
}
