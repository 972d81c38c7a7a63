/*
 * Runs small scripts of semicolon-separated instructions such as "Name(a, b); Other(c)".
 * Instruction turns either a Symbol or such text into a name plus a parameter list, evaluating
 * parameter text that is not a plain value in the module context. ExecuteScript cuts the script
 * into instructions one at a time and offers each to the rule, then the right hand, then the
 * expression, then the module context, stopping at the first that accepts it. Those handlers use
 * the ParamTo helpers to convert parameters, resolving calculated values first.
 */
using System.Collections.Generic;
using Phantom.Utils;
using Phantom;

namespace PhantomGrammar.GrammarCore
{
    public class Instruction
    {
        public string Name;
        /// <summary>
        /// Entries are parsed values, null for empty or "null" arguments, or whole symbol members
        /// when they carry an ID.
        /// </summary>
        public List<object> Parameters;

        public Instruction(Symbol description, Module context)
        {
            Name = description.Label;
            Parameters = new List<object>();

            for (int i = 0; i < description.Members.Count; i++)
            {
                // Members without an ID contribute only their value; named members are kept whole.
                if (description.Members[i].ID == "")
                    Parameters.Add(description.Members[i].Value);
                else
                    Parameters.Add(description.Members[i]);
            }
            // A lone null parameter is dropped so an empty argument list yields zero parameters.
            if (Parameters.Count == 1 && Parameters[0] == null)
                Parameters.RemoveAt(0);
        }

        public Instruction(string description, Module context)
        {
            Name = "";
            Parameters = new List<object>();

            int depth = 0;
            bool inString = false;
            string currentParam = "";

            // Characters before the first '(' form the name, depth counts parentheses, and commas
            // at depth 1 separate parameters. Quote characters toggle inString and are copied, so
            // commas and parentheses inside strings stay part of the text.
            for (int i = 0; i < description.Length; i++)
            {
                char c = description[i];

                if (c == '"')                // Enter / exit a string.
                    inString = !inString;

                if (!inString)
                {
                    if (c == '(')
                    {
                        // The opening '(' of the list is not copied; nested ones are.
                        if (depth++ > 0)    // Parentheses inside a parameter belong to it.
                            currentParam += c;
                    }
                    else if (c == ')')
                    {
                        depth--;
                        if (depth > 0)
                            currentParam += c;
                        else if (depth == 0)     // End of parameters.
                        {
                            // The ')' that brings depth back to zero closes the list and stops the
                            // scan, so anything after it is ignored.
                            currentParam = currentParam.Trim();
                            // Text StringToValue cannot convert, other than the literal null or an
                            // empty argument, is evaluated in the module context.
                            object value = PhantomComponentNotation.StringToValue(currentParam);
                            if (value == null && currentParam != "null" && currentParam != "")
                                value = new EvaluatedValue(currentParam, context).GetValue();
                            Parameters.Add(value);
                            currentParam = "";
                            break;
                        }
                    }
                    else if (c == ',' && depth == 1) // End of current parameter.
                    {
                        currentParam = currentParam.Trim();

                        object value = PhantomComponentNotation.StringToValue(currentParam);
                        if (value == null && currentParam != "null" && currentParam != "")
                            value = new EvaluatedValue(currentParam, context).GetValue();

                        Parameters.Add(value);
                        currentParam = "";
                    }
                    else
                    {
                        if (depth == 0)         // Add current char to name.
                            Name += c;
                        else                    // Add current char to param.
                            currentParam += c;
                    }
                }
                else
                {
                    if (depth == 0)         // Add current char to name.
                        Name += c;
                    else                    // Add current char to param.
                        currentParam += c;
                }
            }
            // "Foo()" ends with no parameters, while "Foo(a,)" keeps its null second entry because
            // the count is 2.
            if (Parameters.Count == 1 && Parameters[0] == null)
                Parameters.RemoveAt(0);
            // Trimmed last, so spaces before '(' or left over after a ';' split vanish: " B(2)"
            // gives "B".
            Name = Name.Trim();
        }

        public static bool ParamToFloat(object param, ref float value)
        {
            // Calculated values are resolved first; an int is also accepted and widened, so 3
            // yields 3.0f.
            if (param is CalculatedValue)
                param = ((CalculatedValue)param).GetValue();

            if (param is float)
            {
                value = (float)param;
                return true;
            }
            else if (param is int)
            {
                value = (int)param;
                return true;
            }

            return false;
        }

        public static bool ParamToInt(object param, ref int value)
        {
            if (param is CalculatedValue)
                param = ((CalculatedValue)param).GetValue();

            // Only an int is accepted; a float such as 2.5 makes this return false rather than
            // truncate.
            if (param is int)
            {
                value = (int)param;
                return true;
            }
            return false;
        }

        public static bool ParamToBool(object param, ref bool value)
        {
            if (param is CalculatedValue)
                param = ((CalculatedValue)param).GetValue();

            if (param is bool)
            {
                value = (bool)param;
                return true;
            }
            return false;
        }

        public static bool ParamToString(object param, ref string value)
        {
            if (param is CalculatedValue)
                param = ((CalculatedValue)param).GetValue();

            if (param is string)
            {
                value = (string)param;
                return true;
            }
            return false;
        }
    }

    public static class Script
    {
        /// <summary>
        /// Takes the next instruction out of a script.
        /// </summary>
        /// <param name="context">The context of the Instruction</param>
        /// <returns>Returns null if the end of the script is reached, or an instruction object if a valid instruction was found.</returns>
        private static Instruction GetNextInstruction(ref string script, Module context)
        {
            // Returns null for an empty script; otherwise the script is consumed through the ref
            // parameter.
            if (script.Length < 1)
                return null;

            bool inString = false;

            // Cuts at the first ';' outside double quotes: "A(1); B(2)" returns A(1) and leaves "
            // B(2)", which the next call returns whole because no ';' remains.
            for (int i = 0; i < script.Length; i++)
            {
                char c = script[i];
                if (c == '"')                // Enter / exit a string.
                    inString = !inString;

                if (!inString && c == ';')   // End of instruction.
                {
                    string inst = script.Substring(0, i);
                    script = script.Substring(i + 1);
                    return new Instruction(inst, context);
                }
            }

            string inst2 = script;
            script = "";
            return new Instruction(inst2, context);
        }

        /// <summary>
        /// Executes a script.
        /// </summary>
        /// <param name="script">The script that needs to be executed.</param>
        /// <param name="expression">The expression in which this script should be executed.</param>
        /// <param name="rule">The rule that executed the script.</param>
        /// <param name="right">The right hand that was applied just before this script was executed.</param>
        /// <returns>True if it applied correctly to something, false otherwise.</returns>
        public static bool ExecuteScript(string script, Rule rule, RightHand right, Expression expression)
        {
            while (script != null && script.Length > 0)
            {
                // Without an expression, instructions are parsed with a null module context.
                Instruction instruction = GetNextInstruction(ref script, expression != null ? expression.Context : null);

                // Instructions with an empty name, as produced by ";;", are skipped.
                if (instruction != null && instruction.Name != "")
                {
                    // The first handler returning true takes the instruction, so a name the rule
                    // knows never reaches the right hand; the module context gets whatever is
                    // left, and its result is ignored.
                    if (rule != null && rule.ApplyInstruction(instruction))
                        continue;
                    else if (right != null && right.ApplyInstruction(instruction))
                        continue;
                    else
                    {
                        if (expression != null && expression.ApplyInstruction(instruction))
                            continue;
                        else
                        {
                            if (expression != null && expression.Context != null)
                                expression.Context.ApplyInstruction(instruction);
                        }
                    }
                }
            }

            // The result is true whether or not any handler accepted an instruction.
            return true;
        }
    }
}
