/*
 * Turns infix expression strings into postfix token lists with a shunting-yard pass, then
 * evaluates those lists against a Module. ToPostFix first splits the text into tokens. It then
 * rewrites unary minus, dice notation such as "2D6" and "n.member" references, and finally orders
 * tokens by precedence through GotOperator and GotParenthesis, which work on the static postFix
 * and stack lists. Evaluate walks a postfix list with the same static stack field. It resolves
 * literals, registers, symbol counts, dice rolls and symbol member references. EvaluatedValue
 * keeps the postfix form of its text and evaluates it on demand; ReferenceValue looks up a symbol
 * member through the Expression that Evaluate assigns just before reading it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phantom.Utils;


namespace PhantomGrammar.GrammarCore
{
    public class Evaluator
    {
        /// <summary>
        /// Characters that form a numeric literal; IsOperand tests membership in this set.
        /// </summary>
        private const string operands = "0123456789.";
        /// <summary>
        /// Characters that can start or continue an operator token; consecutive ones are read as
        /// one token, so "&lt;=", "==" or "&amp;&amp;" arrive whole.
        /// </summary>
        private const string operators = "()-+*/%&|^=!><";
        /// <summary>
        /// Operator and Identifier tokens carry their text in Operator, while Operand and Reference
        /// tokens carry their payload in Value.
        /// </summary>
        public enum TokenType { Operator = 0, Operand = 1, Identifier = 2, Reference = 3 };
        public struct Token
        {
            public object Value;
            public string Operator;
            public TokenType Type;

            /// <summary>
            /// Builds a literal token; a ReferenceValue payload becomes a Reference token so
            /// Evaluate resolves it instead of pushing the object itself.
            /// </summary>
            public Token(object value)
            {
                Value = value;
                Operator = "";
                Type = TokenType.Operand;

                if (value is ReferenceValue)
                    Type = TokenType.Reference;
            }

            public Token(string oper, TokenType type)
            {
                Value = null;
                Operator = oper;
                Type = type;
            }

            /// <summary>
            /// True for an identifier that is "D" alone or an integer followed by D, such as "3D",
            /// so a following "(" is read as the dice side count rather than a function call; "XD"
            /// fails the int parse and returns false.
            /// </summary>
            internal bool EndsWithDice()
            {
                if(Type == TokenType.Identifier)
                {
                    if (Operator == "D")
                        return true;
                    int n = 0;
                    if(Operator.EndsWith("D") && int.TryParse(Operator.Substring(0, Operator.Length - 1), out n))
                        return true;
                }
                return false;
            }
        }

        static private bool IsOperand( char c ){ return operands.IndexOf( c ) >= 0; }
        /// <summary>
        /// Letters count as variables except uppercase D, which is reserved for dice notation.
        /// </summary>
        static private bool IsVariable( char c ){ return ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) && c != 'D'; }
        static public bool IsOperator( char c ){ return operators.IndexOf( c ) >= 0; }

        /// <summary>
        /// Working lists shared by ToPostFix, GotOperator and GotParenthesis; Evaluate also
        /// reassigns stack, so each entry point starts by creating fresh lists.
        /// </summary>
        private static List<Token> postFix;
        private static List<Token> stack;

        /// <summary>
        /// Runs in three passes: split the text into raw tokens, rewrite unary minus, dice and
        /// references in place, then convert to postfix order.
        /// </summary>
        static public List<Token> ToPostFix( string s )
        {
            List<Token> tokens = new List<Token>();

            // Fresh lists are assigned on each call, so a list returned by an earlier call is left
            // intact.
            postFix = new List<Token>();
            stack = new List<Token>();

            // Spaces are removed everywhere, including inside quoted strings, before tokenizing.
            s = s.Replace(" ", "");

            while( s.Length > 0 )
            {
                int n = 0;
                char c = s[n];
                string token = "";
                // The first character of each token decides the mode, and the mode decides where
                // the token ends.
                int mode = 0; // 0=Start, 1=Operator, -1=Operand
                while( n < s.Length )
                {
                    c = s[n];
                    if(mode == 0)
                    {
                        // A '*' at the very start of the text is read as the beginning of an
                        // operand or identifier rather than as an operator.
                        if(tokens.Count == 0 && c == '*')
                            mode = -1;
                        else if(IsOperator(c))
                            mode = 1;
                        else
                            mode = -1;
                    } 
                    // Operator mode ends at the first non-operator character, or at '-', '(' or
                    // ')' after the first character, so "*-3" yields "*" then "-". Operand mode
                    // ends at the first operator character after the first one.
                    if(mode == 1 && (((c == '-' || c == '(' || c == ')') && n > 0) || !IsOperator(c)) || (mode == -1 && IsOperator(c) && n > 0))
                        break;
                    token += c;
                    ++n;
                    // Parentheses always form single-character tokens, even when they open the
                    // token.
                    if(c == ')' || c == '(')
                        break;
                }

                // A "(" directly after a non-operator token is joined to that token as a call,
                // unless that token ends in dice notation.
                if(token == "(" && tokens.Count > 0 && tokens[tokens.Count - 1].Type != TokenType.Operator)
                {
                    // Lets see if we have a dice expression instead...
                    if(!tokens[tokens.Count - 1].EndsWithDice())
                    {
                        // It is a function call (hopefully) so we need to handle it differently...
                        int parenthesisCount = 0;
                        // Parentheses inside double-quoted strings are ignored while looking for
                        // the closing one; parenthesisCount tracks nested opens after the first.
                        bool isInString = false;
                        while(n < s.Length)
                        {
                            c = s[n];
                            token += c;
                            if(c == '\"')
                                isInString = !isInString;
                            if(!isInString)
                            {
                                if(c == '(') ++parenthesisCount;
                                if(c == ')') 
                                { 
                                    // The matching ')' is appended before breaking, so token ends
                                    // with it; without a match the rest of the text is consumed.
                                    if(parenthesisCount <= 0) break; 
                                    --parenthesisCount; 
                                }
                            }
                            ++n;
                        }
                        // The previous token becomes one Identifier whose text is its name plus
                        // the full argument list, for example "max" plus "(1,2)" gives "max(1,2)";
                        // Evaluate later looks that whole text up.
                        tokens[tokens.Count - 1] = new Token(tokens[tokens.Count - 1].Operator + token, TokenType.Identifier);
                        // token holds exactly the consumed prefix of s, so cutting its length
                        // resumes scanning right after the call.
                        s = s.Substring( token.Length );
                        continue;
                    }
                }

                // Does this look like an operator or is just a literal value?
                if(mode == 1)
                    tokens.Add(new Token(token, TokenType.Operator));
                else if(mode == -1)
                {
                    // Text that StringToValue cannot convert becomes an identifier; the literal
                    // "null" and empty text instead become an operand holding the converted value.
                    object value = PhantomComponentNotation.StringToValue(token);
                    if(value==null && token != "null" && token != "")
                        tokens.Add(new Token(token, TokenType.Identifier));
                    else
                        tokens.Add(new Token( value ));
                }

                // truncate the used string
                s = s.Substring( token.Length );
            }

            // Second pass: rewrites tokens in place, so the index is advanced by hand past any
            // tokens it inserts.
            int i = 0;
            while(i < tokens.Count)
            {
                if(tokens[i].Operator == "-")
                {
                    // A minus is unary when it starts the expression or follows an operator other
                    // than ")", as in "3*-2".
                    if(i == 0 || (tokens[i-1].Type == TokenType.Operator && tokens[i-1].Operator != ")"))
                    {
                        // A unary minus before a literal folds into it: "-", 2 becomes -2. Values
                        // that are neither int nor float are kept and the minus is dropped.
                        if(i < tokens.Count-1 && tokens[i+1].Type == TokenType.Operand)
                        {
                            object val = tokens[i+1].Value;
                            if(val is int)
                                val = (int)val * -1;
                            else if(val is float)
                                val = (float)val * -1.0f;
                            tokens[i+1] = new Token(val);
                            tokens.RemoveAt(i);
                            continue;
                        }
                        else if(i < tokens.Count-1 && tokens[i + 1].Type != TokenType.Operand)
                        {

                            // A unary minus before a non-literal becomes "-1 *": "-x" turns into
                            // -1, *, x. The index then skips to x, so x itself is still checked
                            // for dice and reference forms.
                            tokens[i] = new Token(-1);
                            tokens.Insert(i + 1, new Token("*", TokenType.Operator));
                            i += 2;
                            continue;
                        }
                    }
                }




                // An identifier containing D outside quotes is split at the first D: "2D6" gives
                // 2, D, 6. "D6" gets a count of 1, and "3D" gives 3, D so the next token supplies
                // the sides.
                int diceIndicator = 0;
                if (tokens[i].Type == TokenType.Identifier && CouldBeDiceNotation(tokens[i].Operator, ref diceIndicator))
                {
                    string preText = tokens[i].Operator.Substring(0, diceIndicator);
                    if (preText == "")
                    {
                        // After ")" an empty count stays empty, so the parse below fails and the
                        // token remains an identifier.
                        if (i <= 0 || tokens[i - 1].Operator != ")")
                            preText = "1";
                    }
                    string postText = tokens[i].Operator.Substring(diceIndicator + 1);

                    int pre = 0;

                    // The split happens only when the count parses as an integer; "Dog" gives
                    // count "1" but sides "og", so it stays an identifier and falls through to the
                    // reference check.
                    if (Int32.TryParse(preText, out pre))
                    {
                        int post = 0;
                        if (postText == "")
                        {
                            tokens[i] = new Token(pre);
                            tokens.Insert(i + 1, new Token("D", TokenType.Operator));
                            i += 2;
                            continue;
                        }
                        else if (Int32.TryParse(postText, out post))
                        {
                            tokens[i] = new Token(pre);
                            tokens.Insert(i + 1, new Token("D", TokenType.Operator));
                            tokens.Insert(i + 2, new Token(post));
                            i += 3;
                            continue;
                        }
                    }
                }



                // An identifier of the form integer dot name, such as "2.hp", becomes a
                // ReferenceValue with id 2 and member "hp". The Token constructor types it as
                // Reference.
                int referenceIndicator = 0;
                if (tokens[i].Type == TokenType.Identifier && CouldBeSymbolReference(tokens[i].Operator, ref referenceIndicator))
                {
                    string preText = tokens[i].Operator.Substring(0, referenceIndicator);
                    string postText = tokens[i].Operator.Substring(referenceIndicator + 1);

                    int pre = 0;

                    if (Int32.TryParse(preText, out pre))
                    {
                        tokens[i] = new Token(new ReferenceValue(pre, postText));
                    }
                }

                ++i;
            }

            // Shunting-yard pass: precedence runs from 1 for "||" to 10 for "D", so "2D6+1" rolls
            // before adding. Any unlisted text, including unrecognized operators such as "=", goes
            // straight to output.
            while(tokens.Count > 0)
            {
                switch(tokens[0].Operator)
                {
                    case "||": GotOperator(tokens[0], 1); break;
                    case "&&": GotOperator(tokens[0], 2); break;
                    case "|": GotOperator(tokens[0], 3); break;
                    case "^": GotOperator(tokens[0], 4); break;
                    case "&": GotOperator(tokens[0], 5); break;
                    case "==":case "!=": GotOperator(tokens[0], 6); break;
                    case "<":case ">":case "<=":case ">=": GotOperator(tokens[0], 7); break;
                    case "-":case "+": GotOperator(tokens[0], 8); break;
                    case "%":case "/":case "*": GotOperator(tokens[0], 9); break;
                    case "D": GotOperator(tokens[0], 10); break;
                    case "(": stack.Add( tokens[0] ); break;
                    case ")": GotParenthesis(); break;
                    default: postFix.Add( tokens[0] ); break;
                }
                tokens.RemoveAt(0);
            }

            // Operators left on the stack are emitted top first; any unmatched "(" is emitted with
            // them.
            while( stack.Count > 0 )
            { 
                postFix.Add( stack[stack.Count-1] );
                stack.RemoveAt( stack.Count-1 );
            }

            return postFix;
        }

        /// <summary>
        /// Finds the first D outside double quotes; diceIndicator is left unchanged when none is
        /// found.
        /// </summary>
        static bool CouldBeDiceNotation(string value, ref int diceIndicator)
        {
            bool isInString = false;
            for (int i = 0; i < value.Length; ++i)
            {
                if (value[i] == '\"')
                    isInString = !isInString;
                if (!isInString && value[i] == 'D')
                {
                    diceIndicator = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the first '.' outside double quotes; referenceIndicator is left unchanged when
        /// none is found.
        /// </summary>
        static bool CouldBeSymbolReference(string value, ref int referenceIndicator)
        {
            bool isInString = false;
            for (int i = 0; i < value.Length; ++i)
            {
                if (value[i] == '\"')
                    isInString = !isInString;
                if (!isInString && value[i] == '.')
                {
                    referenceIndicator = i;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Moves stacked operators of equal or higher precedence to output before pushing the new
        /// one, which makes operators left-associative. For "8-3-2" the second "-" pops the first,
        /// giving 8 3 - 2 -, which evaluates to 3. Popping stops at "(" or at a lower precedence,
        /// and the item it stopped at is pushed back. Unlisted operators on the stack rank 0, so
        /// nothing passes them.
        /// </summary>
        static private void GotOperator(Token opThis, int precedence )
        {
            while( stack.Count > 0 )
            {
                string opTop = stack[ stack.Count-1 ].Operator;
                stack.RemoveAt( stack.Count-1 );

                if( opTop == "(" )
                {
                    stack.Add(new Token( opTop, TokenType.Operator ));
                    break;
                }
                else
                {
                    int prec2 = 0;
                    switch( opTop )
                    {
                        case "||": prec2 = 1; break;
                        case "&&": prec2 = 2; break;
                        case "|": prec2 = 3; break;
                        case "^": prec2 = 4; break;
                        case "&": prec2 = 5; break;
                        case "==":case "!=": prec2 = 6; break;
                        case "<":case ">":case "<=":case ">=": prec2 = 7; break;
                        case "-":case "+": prec2 = 8; break;
                        case "%":case "/":case "*": prec2 = 9; break;
                        case "D": prec2 = 10; break;
                    }
                    if( prec2 < precedence )
                    {
                        stack.Add(new Token( opTop, TokenType.Operator ));
                        break;
                    }
                    else
                        postFix.Add(new Token( opTop, TokenType.Operator ));
                }
            }
            stack.Add(opThis);
        }

        /// <summary>
        /// Emits operators until the matching "(", which is dropped; an unmatched ")" empties the
        /// whole stack into output.
        /// </summary>
        static private void GotParenthesis()
        {
            while( stack.Count > 0 )
            {
                Token opTop = stack[ stack.Count-1 ];
                stack.RemoveAt( stack.Count-1 );

                if(opTop.Operator == "(" )
                    return;
                else
                    postFix.Add( opTop );
            }
        }

        /// <summary>
        /// Runs a postfix list on a value stack and returns the top value at the end. A null list
        /// gives 0, and an empty list gives null.
        /// </summary>
        static public object Evaluate(List<Token> postFix, Module module, Expression expression )
        {
            if(postFix == null)
                return 0;

            stack = new List<Token>();
            object val1 = null;
            object val2 = null;
            object result = null;
            int count = postFix.Count;
            for( int n = 0; n < count; ++n )
            {
                if(postFix[n].Type == TokenType.Operand)
                    stack.Add( postFix[n] );
                else if(postFix[n].Type == TokenType.Reference)
                {
                    ((ReferenceValue)postFix[n].Value).Expression = expression;
                    stack.Add(new Token(((ReferenceValue)postFix[n].Value).GetValue()));
                }
                else if(postFix[n].Type == TokenType.Identifier)
                {
                    // A register with the identifier's exact text takes priority; otherwise the
                    // value is CountSymbols of that text on the module output.
                    if(module.Context.Registers.ContainsKey(postFix[n].Operator))
                        stack.Add(new Token(module.Context.Registers[postFix[n].Operator]));
                    else
                    {
                        int sym = module.Output.CountSymbols(postFix[n].Operator);
                        stack.Add(new Token( sym ));
                    }
                }
                else
                {
                    // Stack depth before popping, so the default case knows how many operands it
                    // must restore.
                    int count2 = stack.Count;
                    if( stack.Count > 0 )
                    {
                        // The top value is the right operand and the one below it is the left: for
                        // 7 2 -, val1 is 7, val2 is 2, and the result is 5.
                        val2 = stack[ stack.Count-1 ].Value;
                        stack.RemoveAt( stack.Count-1 );
                    }
                    if( stack.Count > 0 )
                    {
                        val1 = stack[ stack.Count-1 ].Value;
                        stack.RemoveAt( stack.Count-1 );
                    }
                    switch( postFix[n].Operator )
                    {
                        // Both sides were already evaluated, since postfix has no short-circuit; a
                        // non-bool on either side yields false.
                        case "||": result = val1 is bool && val2 is bool ? (((bool)val1 == false) ? ((bool)val2) : (true)) : false; break;
                        case "&&": result = val1 is bool && val2 is bool ? (((bool)val1 == false) ? (false) : ((bool)val2)) : false; break;
                        // Bitwise operators accept only two ints; any other pair yields 0.
                        case "|": result = val1 is int && val2 is int ? ((int)val1 | (int)val2) : 0; break;
                        case "^": result = val1 is int && val2 is int ? ((int)val1 ^ (int)val2) : 0; break;
                        case "&": result = val1 is int && val2 is int ? ((int)val1 & (int)val2) : 0; break;
                        // Mixed int and float are compared as floats; any unlisted type pair
                        // yields false, which also holds for "!=" below.
                        case "==": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 == (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 == (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 == (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 == (float)val2;
                            else if(val1 is bool && val2 is bool)
                                result = (bool)val1 == (bool)val2;
                            else if(val1 is string && val2 is string)
                                result = (string)val1 == (string)val2;
                            else
                                result = false;
                            break;
                        case "!=": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 != (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 != (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 != (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 != (float)val2;
                            else if(val1 is bool && val2 is bool)
                                result = (bool)val1 != (bool)val2;
                            else if(val1 is string && val2 is string)
                                result = (string)val1 != (string)val2;
                            else
                                result = false;
                            break;
                        // Ordering comparisons are numeric only; strings and bools yield false.
                        case "<": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 < (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 < (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 < (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 < (float)val2;
                            else
                                result = false;
                            break;
                        case ">": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 > (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 > (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 > (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 > (float)val2;
                            else
                                result = false;
                            break;
                        case "<=": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 <= (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 <= (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 <= (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 <= (float)val2;
                            else
                                result = false;
                            break;
                        case ">=": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 >= (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 >= (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 >= (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 >= (float)val2;
                            else
                                result = false;
                            break;
                        // "+" joins two strings; a string paired with a number yields 0.
                        case "+": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 + (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 + (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 + (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 + (float)val2;
                            else if(val1 is string && val2 is string)
                                result = (string)val1 + (string)val2;
                            else
                                result = 0;
                            break;
                        case "-": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 - (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 - (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 - (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 - (float)val2;
                            else
                                result = 0;
                            break;
                        case "*": 
                            if(val1 is int && val2 is int)
                                result = (int)val1 * (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 * (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 * (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 * (float)val2;
                            else
                                result = 0;
                            break;
                        // Int division truncates, so 7/2 gives 3; an int divided by int zero
                        // yields false instead of throwing, while float division follows IEEE
                        // rules.
                        case "/": 
                            if(val1 is int && val2 is int && (int)val2 != 0)
                                result = (int)val1 / (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 / (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 / (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 / (float)val2;
                            else
                                result = false;
                            break;
                        case "%": 
                            // An int modulo int zero yields 0.
                            if(val1 is int && val2 is int && (int)val2 != 0)
                                result = (int)val1 % (int)val2;
                            else if(val1 is int && val2 is float)
                                result = (int)val1 % (float)val2;
                            else if(val1 is float && val2 is int)
                                result = (float)val1 % (int)val2;
                            else if(val1 is float && val2 is float)
                                result = (float)val1 % (float)val2;
                            else
                                result = 0;
                            break;
                        // Left operand is the number of dice, right is the sides; floats are
                        // truncated, and a count of zero or less sums to 0.
                        case "D":
                            int sum = 0;
                            int repeat = 0;
                            int mult = 0;
                            if(val1 is int)
                                repeat = (int)val1;
                            else if(val1 is float)
                                repeat = (int)(float)val1;
                            if(val2 is int)
                                mult = (int)val2;
                            else if(val2 is float)
                                mult = (int)(float)val2;
                            
                        
                            // Each roll adds 1 plus module.Random.Next(sides), so 3 D 6 sums three
                            // such rolls.
                            for(int j = 0; j < repeat; j++)
                                sum += 1 + module.Random.Next( mult );
                            result = sum; break;   
                        // An unknown operator puts back the values it popped, in their original
                        // order, and then has 0 pushed on top.
                        default: 
                            result = 0;
                            if( count2 > 1 )
                                stack.Add( new Token( val1 ) );
                            if( count2 > 0 )
                                stack.Add( new Token( val2 ) ); 
                            break;
                    }
                    stack.Add(new Token( result ));
                }
            }

            // The value on top of the stack is the result; with an empty stack, result keeps the
            // last operator's value or null.
            if( stack.Count > 0 )
                result = stack[ stack.Count-1 ].Value;

            return result;
        }

        /// <summary>
        /// Converts and evaluates in one call; the postfix form is rebuilt on every call.
        /// </summary>
        static public object Evaluate(string value, Module module, Expression expression = null )
        {
            return Evaluate( ToPostFix( value ), module, expression );
        }

        /// <summary>
        /// True when the text has an operator character or a letter other than D outside double
        /// quotes: "x" and "-3" need evaluation, but "5" and a quoted "\"a+b\"" do not.
        /// </summary>
        static public bool NeedEvaluate(string value)
        {
            if (value == null || value == "")
                return false;

            bool isInString = false;
            for (int i = 0; i < value.Length; ++i)
            {
                if (value[i] == '\"')
                    isInString = !isInString;
                if (!isInString && (IsOperator(value[i]) || IsVariable(value[i])))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Holds expression text together with its postfix form, which SetString rebuilds whenever the
    /// text changes, and evaluates it against a module on request.
    /// </summary>
    class EvaluatedValue : CalculatedValue
    {
        private List<Evaluator.Token> postFix;
        private Module context;

        public EvaluatedValue(string value, Module context)
            : base(value)
        {
            this.context = context;
        }

        public override void SetString(string stringValue)
        {
            base.SetString(stringValue);
            this.postFix = Evaluator.ToPostFix(stringValue);
        }

        public override object GetValue()
        {
            // Without a module there is nothing to evaluate, so null is returned; references
            // resolve against the module's output.
            if (context == null) return null;
            return Evaluator.Evaluate(postFix, context, context.Output);
        }

        public object GetValue(Expression expression)
        {
            return Evaluator.Evaluate(postFix, context, expression);
        }

        /// <summary>
        /// Runs the stored postfix form against a different module, using that module for
        /// registers, symbol counts and dice.
        /// </summary>
        public object GetValue(Module context, Expression expression)
        {
            return Evaluator.Evaluate(postFix, context, expression);
        }


        /// <summary>
        /// Builds a new instance from the text and module; the stored postFix field is not copied.
        /// </summary>
        public override object Clone()
        {
            return new EvaluatedValue(this.stringValue, this.context);
        }

        public override object NegativeClone()
        {
            // Prefixes a minus to the text, so "x+1" becomes "-x+1", which ToPostFix reads as -1 *
            // x + 1, negating only the first term.
            return new EvaluatedValue("-" + this.stringValue, this.context);
        }
    }

    /// <summary>
    /// Names one member of a symbol by the symbol's replace id, written as "id.member".
    /// </summary>
    class ReferenceValue : CalculatedValue
    {
        /// <summary>
        /// Set by Evaluate just before GetValue, which returns null while it is unset.
        /// </summary>
        public Expression Expression;
        private int id;
        private string member;

        public ReferenceValue(int id, string member)
            : base(""+id+"."+member)
        {
            this.id = id;
            this.member = member;
        }

        /// <summary>
        /// Ignores new text, so the id and member stay as given to the constructor.
        /// </summary>
        public override void SetString(string stringValue)
        {
        }

        /// <summary>
        /// Returns the value of the first member whose ID matches; null when the symbol or member
        /// is not found.
        /// </summary>
        public override object GetValue()
        {
            if (this.Expression == null) return null;
            Symbol symbol = this.Expression.FindSymbolByReplaceID(id);

            if(symbol != null)
            {
                for(int i = 0;i < symbol.Members.Count; ++i)
                {
                    if (symbol.Members[i].ID == member)
                        return symbol.Members[i].Value;
                }
            }

            return null;
        }

        public override object Clone()
        {
            return new ReferenceValue(this.id, this.member);
        }

        /// <summary>
        /// Returns an unchanged copy; the reference carries no sign to flip.
        /// </summary>
        public override object NegativeClone()
        {
            return new ReferenceValue(this.id, this.member);
        }
    }
}
