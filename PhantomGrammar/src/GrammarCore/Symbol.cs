/*
 * Symbol is one element of an expression, and it converts both ways between text and fields: Parse
 * reads the replace ID, label, members, edge end points and vertex coordinates, and ToString
 * writes them back in the same form. An edge holds references to its end symbols; after Clone or
 * TransformInto it holds pending replace IDs or indices instead, which ConnectAfterClone or
 * ConnectAfterTransform resolves against the target expression and then clears. Matching, through
 * CompareTo and CheckFilter, and rewriting, through TransformInto, read member values and evaluate
 * calculated ones first. A Container chain models stacked symbols, and several operations walk the
 * whole chain.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Phantom.Utils;
using PhantomGrammar.Renderers;
using PhantomGrammar.Utils;

namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// One element of an expression: a graph node or edge, a string element, a tile, a shape or a Voronoi cell.
    /// Its text is [replaceID:]label[(members)]. Members are id=value (also +=, -=, *=, /=, and == for filters) or
    /// positional values. An edge names its end points by replace ID as its first member: 0>1 (directed),
    /// 0&lt;&gt;1 (bidirectional) or 0&gt;&gt;1 (containment). The members x and y hold the position (Vertices[0]),
    /// x1, y1 to x3, y3 the further vertices of a shape.
    /// </summary>
    public class Symbol
    {
        /// <summary>
        /// A named or positional member. Operator tells TransformInto how to apply the value, and
        /// Text keeps the source of a value that could not be read as a literal.
        /// </summary>
        public class Member
        {
            public string ID;
            public PCNOperator Operator;
            public object Value;
            internal string Text; // source text of a calculated value

            public Member(string id, PCNOperator op, object value)
            {
                ID = id;
                Operator = op;
                Value = value;
            }

            /// <summary>
            /// Calculated values are cloned, and list values are copied into a new list so the
            /// copy's list can change independently; all other values are shared.
            /// </summary>
            public Member Clone()
            {
                object value = Value;
                if (value is CalculatedValue)
                {
                    value = ((CalculatedValue)value).Clone();
                }
                else if (value is List<object>)
                {
                    value = new List<object>((List<object>)value);
                }
                Member member = new Member(ID, Operator, value);
                member.Text = Text;
                return member;
            }

            /// <summary>
            /// Source text is preferred so that an unevaluated expression is written back as typed.
            /// A positional member is just its value. Set, including a parsed == filter, is written
            /// as id=value, so "hp==3" comes back as "hp=3".
            /// </summary>
            public override string ToString()
            {
                string value = Text != null ? Text : PhantomComponentNotation.ValueToString(Value);
                if (ID == "")
                {
                    return value;
                }
                switch (Operator)
                {
                    case PCNOperator.Plus:
                        return ID + "+=" + value;
                    case PCNOperator.Minus:
                        return ID + "-=" + value;
                    case PCNOperator.Multiply:
                        return ID + "*=" + value;
                    case PCNOperator.Divide:
                        return ID + "/=" + value;
                }
                return ID + "=" + value;
            }
        }

        /// <summary>
        /// The filter that lets every symbol pass.
        /// </summary>
        public static readonly Member EmptyMember = new Member("", PCNOperator.Set, null);

        /// <summary>
        /// These arrays are parallel, and the order matters: "&lt;&gt;" and "&gt;&gt;" both contain
        /// "&gt;", so they must be tried before "&gt;" or "0&lt;&gt;1" would be split at the wrong
        /// mark.
        /// </summary>
        private static readonly string[] connectionMarks = { "<>", ">>", ">" };
        private static readonly SymbolType[] connectionTypes = { SymbolType.BidirectionalEdge, SymbolType.ContainmentEdge, SymbolType.Edge };
        /// <summary>
        /// Indexed by vertex count minus one: one vertex gives Point, and four give Quad.
        /// </summary>
        private static readonly SymbolType[] shapeTypes = { SymbolType.Point, SymbolType.LineSegment, SymbolType.Triangle, SymbolType.Quad };

        public string Label;
        public SymbolType Type;
        /// <summary>
        /// A value of -1 means no replace ID; ToString also omits int.MaxValue.
        /// </summary>
        public int ReplaceID = -1;
        /// <summary>
        /// The position in ParentExpression, or -1 while the symbol is detached. Stacked symbols
        /// share the index of the top symbol.
        /// </summary>
        public int Index = -1;
        public int Mark;
        public int Data;
        public bool JustAdded;
        public bool Terminal;
        public float Stretch = 1;
        public int AlphabetReference;
        /// <summary>
        /// Four slots; an X of NaN marks a slot as unused, and the first NaN ends the used
        /// vertices.
        /// </summary>
        public Vector2[] Vertices;
        public List<Member> Members;
        public Expression ParentExpression;
        public SymbolEntity Entity;
        public Symbol Container;
        public List<Symbol> Inputs;
        public List<Symbol> Outputs;
        public List<Symbol> Contains;

        private Symbol start;
        private Symbol end;
        private int startID = -1; // replace IDs of the end points, linked by ConnectAfterTransform
        private int endID = -1;
        private int startIndex = -1; // indices of the end points, linked by ConnectAfterClone
        private int endIndex = -1;

        /// <summary>
        /// Creates a symbol and adds it to the expression (if any). With parse the description is read as
        /// symbol text, otherwise it is the label.
        /// </summary>
        public Symbol(Expression expression, string description, bool parse)
        {
            // The type is first derived from the expression: a node by default, or String, Tile or
            // Point. Index is set to the count before adding, so it equals the symbol's position.
            // ParentExpression is set before Parse so that evaluated members get the expression's
            // context, and Parse may still change the type.
            Members = new List<Member>();
            Vertices = new Vector2[4];
            ClearVertices();
            Label = description;
            ParentExpression = expression;
            Type = SymbolType.Node;
            if (expression != null)
            {
                switch (expression.Type)
                {
                    case ExpressionType.String:
                        Type = SymbolType.String;
                        break;
                    case ExpressionType.TileMap:
                        Type = SymbolType.Tile;
                        break;
                    case ExpressionType.Shape:
                        Type = SymbolType.Point;
                        break;
                }
                Index = expression.Symbols.Count;
                expression.Symbols.Add(this);
            }
            if (parse)
            {
                Parse(description);
            }
        }

        /// <summary>
        /// Assigning a non-null end point turns a non-edge into a plain Edge; an existing
        /// bidirectional or containment edge keeps its type.
        /// </summary>
        public Symbol Start
        {
            get { return start; }
            set
            {
                start = value;
                if (value != null && !IsEdge())
                {
                    Type = SymbolType.Edge;
                }
            }
        }

        public Symbol End
        {
            get { return end; }
            set
            {
                end = value;
                if (value != null && !IsEdge())
                {
                    Type = SymbolType.Edge;
                }
            }
        }

        public bool IsEdge()
        {
            return Type == SymbolType.Edge || Type == SymbolType.BidirectionalEdge || Type == SymbolType.ContainmentEdge;
        }

        /// <summary>
        /// True if this symbol and s are already linked by containment, either way round.
        /// </summary>
        public bool IsContainedBy(Symbol s)
        {
            // Walks the container chain upward from this symbol looking for s, then from s looking
            // for this symbol. Only the chains are followed, not the Contains lists.
            for (Symbol c = Container; c != null; c = c.Container)
            {
                if (c == s)
                {
                    return true;
                }
            }
            for (Symbol c = s; c != null; c = c.Container)
            {
                if (c == this)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts from vertex 0 up to the first NaN slot, returning at least 1 even when vertex 0
        /// is unset. For example, x=0, y=0, x1=5, y1=5 gives 2, which Parse maps to LineSegment.
        /// </summary>
        public int VerticeCount()
        {
            int count = 1;
            while (count < Vertices.Length && !float.IsNaN(Vertices[count].X))
            {
                count++;
            }
            return count;
        }

        public void ClearVertices()
        {
            for (int i = 0; i < Vertices.Length; i++)
            {
                Vertices[i] = new Vector2(float.NaN, float.NaN);
            }
        }

        /// <summary>
        /// Applies to the whole container chain so that every stacked symbol stays consistent with
        /// the top one. SetIndex below does the same for Index.
        /// </summary>
        public void ClearReplaceID()
        {
            for (Symbol s = this; s != null; s = s.Container)
            {
                s.ReplaceID = -1;
            }
        }

        public void SetIndex(int index)
        {
            for (Symbol s = this; s != null; s = s.Container)
            {
                s.Index = index;
            }
        }

        /// <summary>
        /// Copies this symbol. With an expression the copy is added to it, with null it stays detached.
        /// </summary>
        public Symbol Clone(Expression expression)
        {
            // Adding the clone to the expression gives it the next index. The vertices array is
            // copied, not shared. End point references are not copied. An edge instead records the
            // replace IDs of its ends, or its own pending IDs when the ends are unset, plus their
            // indices, and one of the Connect methods must then link them.
            Symbol clone = new Symbol(expression, Label, false);
            clone.Type = Type;
            clone.ReplaceID = ReplaceID;
            clone.Terminal = Terminal;
            clone.AlphabetReference = AlphabetReference;
            clone.Vertices = (Vector2[])Vertices.Clone();
            for (int i = 0; i < Members.Count; i++)
            {
                clone.Members.Add(Members[i].Clone());
            }
            if (IsEdge())
            {
                clone.startID = start != null ? start.ReplaceID : startID;
                clone.endID = end != null ? end.ReplaceID : endID;
                clone.startIndex = start != null ? start.Index : -1;
                clone.endIndex = end != null ? end.Index : -1;
            }
            // The container is copied only when it is not itself a symbol of the parent
            // expression, which means it lies underneath this symbol in a stack.
            if (Container != null && !InParentExpression(Container))
            {
                // a stack of tiles: the symbols underneath belong to this one
                clone.Container = Container.Clone(null);
                // Every symbol in the copied stack takes the clone's expression and index, just as
                // SetIndex would.
                for (Symbol c = clone.Container; c != null; c = c.Container)
                {
                    c.ParentExpression = expression;
                    c.Index = clone.Index;
                }
            }
            return clone;
        }

        private bool InParentExpression(Symbol symbol)
        {
            // True only when the symbol sits at its own Index in this symbol's expression. A
            // symbol stacked under another shares that index, but the slot holds the top symbol,
            // so the test fails for it.
            return ParentExpression != null && symbol.Index >= 0 && symbol.Index < ParentExpression.Symbols.Count && ParentExpression.Symbols[symbol.Index] == symbol;
        }

        /// <summary>
        /// Links by position, which suits a whole expression copied in order so that indices match.
        /// An index out of range leaves that end unset. Clearing the pending data afterwards makes
        /// a second call do nothing.
        /// </summary>
        public void ConnectAfterClone(Expression expression)
        {
            if (startIndex >= 0 && startIndex < expression.Symbols.Count)
            {
                Start = expression.Symbols[startIndex];
            }
            if (endIndex >= 0 && endIndex < expression.Symbols.Count)
            {
                End = expression.Symbols[endIndex];
            }
            ClearEdgeData();
        }

        /// <summary>
        /// Links by replace ID, as used after a rule rewrite whose matched symbols carry replace
        /// IDs. The pending data is then cleared.
        /// </summary>
        public void ConnectAfterTransform(Expression expression)
        {
            if (startID >= 0)
            {
                Start = expression.FindSymbolByReplaceID(startID);
            }
            if (endID >= 0)
            {
                End = expression.FindSymbolByReplaceID(endID);
            }
            ClearEdgeData();
        }

        public void ClearEdgeData()
        {
            startID = -1;
            endID = -1;
            startIndex = -1;
            endIndex = -1;
        }

        /// <summary>
        /// Rebuilds each unevaluated expression member from its source text using the current
        /// parent's context, for example after the symbol has moved to another expression.
        /// </summary>
        public void CheckContext()
        {
            for (int i = 0; i < Members.Count; i++)
            {
                if (Members[i].Value is EvaluatedValue && Members[i].Text != null)
                {
                    Members[i].Value = new EvaluatedValue(Members[i].Text, ParentExpression != null ? ParentExpression.Context : null);
                }
            }
        }

        /// <summary>
        /// Replaces each evaluated or calculated value with its result and drops the source text,
        /// so ToString afterwards writes the computed value.
        /// </summary>
        public void EvaluateMembers()
        {
            for (int i = 0; i < Members.Count; i++)
            {
                if (Members[i].Value is EvaluatedValue)
                {
                    Members[i].Value = ((EvaluatedValue)Members[i].Value).GetValue(ParentExpression);
                    Members[i].Text = null;
                }
                else if (Members[i].Value is CalculatedValue)
                {
                    Members[i].Value = ((CalculatedValue)Members[i].Value).GetValue();
                    Members[i].Text = null;
                }
            }
        }

        /// <summary>
        /// True if this symbol matches the pattern: the label (* matches any, !x anything but x), edge or not,
        /// and the values of the pattern's named members. The flag is kept for the callers; both compare alike.
        /// </summary>
        public bool CompareTo(Symbol pattern, bool flag)
        {
            // Only edges match edges and only non-edges match non-edges. For the label, "*"
            // matches any symbol, "!wall" rejects wall and accepts door, and "!*" rejects every
            // symbol. A lone "!" is too short to negate and matches only the label "!". Positional
            // pattern members are not checked.
            if (pattern.IsEdge() != IsEdge())
            {
                return false;
            }
            string label = pattern.Label;
            bool negate = label.Length > 1 && label[0] == '!';
            if (negate)
            {
                label = label.Substring(1);
            }
            if ((label == "*" || label == Label) == negate)
            {
                return false;
            }
            for (int i = 0; i < pattern.Members.Count; i++)
            {
                if (pattern.Members[i].ID != "" && !CheckFilter(pattern.Members[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The orientation and mirror are ignored.
        /// </summary>
        public bool CompareTo(Symbol pattern, bool flag, int orientation, int mirror)
        {
            return CompareTo(pattern, flag);
        }

        /// <summary>
        /// Turns this symbol into the other: its label (unless *) and members. With copy the members are
        /// replaced by the other's; otherwise they are set or changed by their operators, and an edge takes
        /// the other's end points (linked by replace ID in ConnectAfterTransform).
        /// Without copy, returns false if a node would have to become an edge or back.
        /// </summary>
        public bool TransformInto(Symbol other, bool copy)
        {
            // Without copy, a mismatch between edge and non-edge is refused; with copy it is
            // allowed. Members that are positional or missing here are appended, and Set replaces
            // a member. Other operators combine the current value with the operand through
            // TransformValue and store the result as a plain Set member, so applying the rule
            // again combines from the new value.
            if (!copy && other.IsEdge() != IsEdge())
            {
                return false;
            }
            if (other.Label != "*")
            {
                Label = other.Label;
            }
            if (copy)
            {
                Members.Clear();
            }
            for (int i = 0; i < other.Members.Count; i++)
            {
                Member member = other.Members[i];
                int found = FindMember(member.ID);
                if (copy || member.ID == "" || found < 0)
                {
                    Members.Add(member.Clone());
                }
                else if (member.Operator == PCNOperator.Set)
                {
                    Members[found] = member.Clone();
                }
                else
                {
                    object operand = member.Value is CalculatedValue ? ((CalculatedValue)member.Value).GetValue() : member.Value;
                    object current = Members[found].Value is CalculatedValue ? ((CalculatedValue)Members[found].Value).GetValue() : Members[found].Value;
                    Members[found] = new Member(member.ID, PCNOperator.Set, PhantomComponentNotation.TransformValue(current, operand, member.Operator));
                }
            }
            // An edge takes the other's type and pending end IDs. Its own Start and End stay
            // unchanged until ConnectAfterTransform runs; with copy, no pending IDs are recorded.
            if (!copy && IsEdge())
            {
                Type = other.Type;
                startID = other.start != null ? other.start.ReplaceID : other.startID;
                endID = other.end != null ? other.end.ReplaceID : other.endID;
            }
            return true;
        }

        public bool TransformInto(Symbol other, bool copy, int orientation, int mirror)
        {
            return TransformInto(other, copy);
        }

        /// <summary>
        /// True if the symbol passes the filter: the empty member, or a member with the filter's id and value.
        /// </summary>
        public bool CheckFilter(Member filter)
        {
            // A null filter or a positional one always passes. A named filter fails when the
            // member is missing, and only the first member with that id is compared.
            if (filter == null || filter.ID == "")
            {
                return true;
            }
            int found = FindMember(filter.ID);
            return found >= 0 && ValuesEqual(Members[found].Value, filter.Value);
        }

        /// <summary>
        /// Calculated values are evaluated first. Null equals only null. Numbers of either kind
        /// compare as doubles, so 2 equals 2.0f.
        /// </summary>
        private static bool ValuesEqual(object a, object b)
        {
            if (a is CalculatedValue)
            {
                a = ((CalculatedValue)a).GetValue();
            }
            if (b is CalculatedValue)
            {
                b = ((CalculatedValue)b).GetValue();
            }
            if (a == null || b == null)
            {
                return a == b;
            }
            if ((a is int || a is float) && (b is int || b is float))
            {
                return Convert.ToDouble(a) == Convert.ToDouble(b);
            }
            return a.Equals(b);
        }

        private int FindMember(string id)
        {
            for (int i = 0; i < Members.Count; i++)
            {
                if (Members[i].ID == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Uses the first member with the id. A value of the exact type is returned directly; int
        /// and float convert into each other through Convert.ChangeType, which rounds, so 2.6f read
        /// as int gives 3. Any other mismatch, or a missing member, returns the default.
        /// </summary>
        public T GetMemberValue<T>(string id, T defaultValue)
        {
            int found = FindMember(id);
            if (found < 0)
            {
                return defaultValue;
            }
            object value = Members[found].Value;
            if (value is CalculatedValue)
            {
                value = ((CalculatedValue)value).GetValue();
            }
            if (value is T)
            {
                return (T)value;
            }
            if ((value is int || value is float) && (typeof(T) == typeof(int) || typeof(T) == typeof(float)))
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            return defaultValue;
        }

        public bool HasMember(string id)
        {
            return FindMember(id) >= 0;
        }

        /// <summary>
        /// Replaces the first member with the id, or appends one. The result is always a plain Set
        /// member without source text.
        /// </summary>
        public void SetMember(string id, object value)
        {
            int found = FindMember(id);
            if (found >= 0)
            {
                Members[found] = new Member(id, PCNOperator.Set, value);
            }
            else
            {
                Members.Add(new Member(id, PCNOperator.Set, value));
            }
        }

        public void RemoveMember(string id)
        {
            // Removes every member with the id, not just the first; RenameMember below likewise
            // renames them all.
            Members.RemoveAll(m => m.ID == id);
        }

        public void RenameMember(string id, string newID)
        {
            for (int i = 0; i < Members.Count; i++)
            {
                if (Members[i].ID == id)
                {
                    Members[i].ID = newID;
                }
            }
        }

        /// <summary>
        /// The explicit members as text; "" when there are none.
        /// </summary>
        public string MembersToString()
        {
            List<string> items = new List<string>();
            for (int i = 0; i < Members.Count; i++)
            {
                items.Add(Members[i].ToString());
            }
            return string.Join(", ", items);
        }

        /// <summary>
        /// The members implied by the symbol's place: its end points (edges) and its vertices; "" when none.
        /// </summary>
        public string ImpliedMembersToString()
        {
            // Each end point is written by its replace ID if it has one, by its index otherwise,
            // or by the pending ID when unset; the mark comes from the type, so a bidirectional
            // edge from 0 to 3 gives "0<>3". When either end is unknown, "0, 0" is written, and
            // Parse reads that back as an edge with open ends. Vertices follow as x, y, x1, y1 and
            // so on, up to the first NaN.
            List<string> items = new List<string>();
            if (IsEdge())
            {
                int s = start != null ? (start.ReplaceID >= 0 ? start.ReplaceID : start.Index) : startID;
                int e = end != null ? (end.ReplaceID >= 0 ? end.ReplaceID : end.Index) : endID;
                if (s >= 0 && e >= 0)
                {
                    items.Add(s + connectionMarks[Array.IndexOf(connectionTypes, Type)] + e);
                }
                else
                {
                    items.Add("0, 0");
                }
            }
            for (int i = 0; i < Vertices.Length && !float.IsNaN(Vertices[i].X); i++)
            {
                string n = i == 0 ? "" : i.ToString();
                items.Add("x" + n + "=" + PhantomComponentNotation.ValueToString(Vertices[i].X));
                items.Add("y" + n + "=" + PhantomComponentNotation.ValueToString(Vertices[i].Y));
            }
            return string.Join(", ", items);
        }

        /// <summary>
        /// Implied members come before explicit ones. For example, replace ID 2, label room,
        /// position (1, 2) and hp=5 give "2:room(x=1, y=2, hp=5)".
        /// </summary>
        public override string ToString()
        {
            string members = ImpliedMembersToString();
            string explicitMembers = MembersToString();
            if (members != "" && explicitMembers != "")
            {
                members += ", ";
            }
            members += explicitMembers;

            string result = Label;
            if (ReplaceID >= 0 && ReplaceID != int.MaxValue)
            {
                result = ReplaceID + ":" + result;
            }
            if (members != "")
            {
                result += "(" + members + ")";
            }
            return result;
        }

        /// <summary>
        /// Reads the symbol from its text (see the class summary).
        /// </summary>
        public void Parse(string description)
        {
            // The prefix before a colon is taken as the replace ID only if it is all digits, so
            // "3:door" gives ID 3 and label door, while "a:b" stays the label "a:b". Members are
            // cleared, but vertices and type are not reset.
            string text = description.Trim();
            int colon = text.IndexOf(':');
            if (colon > 0 && IsNumber(text.Substring(0, colon)))
            {
                ReplaceID = int.Parse(text.Substring(0, colon));
                text = text.Substring(colon + 1);
            }

            Members.Clear();
            // The label ends at the first parenthesis outside quotes, and the members run to the
            // last ")", or to the end of the text when there is none.
            int open = IndexOutsideQuotes(text, '(');
            if (open < 0)
            {
                Label = text;
            }
            else
            {
                Label = text.Substring(0, open);
                int close = text.LastIndexOf(')');
                if (close < open)
                {
                    close = text.Length;
                }
                foreach (string item in StringUtils.Split(text.Substring(open + 1, close - open - 1), ','))
                {
                    if (item != "")
                    {
                        ParseMember(item);
                    }
                }
            }

            // Two leading positional zeros on a node mark an edge with open ends. They are removed
            // so they are not kept as members.
            if (Type == SymbolType.Node && Members.Count >= 2 && IsOpenEnd(Members[0]) && IsOpenEnd(Members[1]))
            {
                // "edge(0,0, ...)": an edge with open ends, such as the edge tool of the design alphabet
                Type = SymbolType.Edge;
                Members.RemoveRange(0, 2);
            }
            // Every type from Point on is treated as a shape and refined by how many vertices were
            // read.
            if (Type >= SymbolType.Point)
            {
                Type = shapeTypes[VerticeCount() - 1];
            }
        }

        private static bool IsOpenEnd(Member member)
        {
            return member.ID == "" && member.Value is int && (int)member.Value == 0;
        }

        /// <summary>
        /// A member like "0&gt;&gt;1" is not stored as a member: it sets the edge type and the
        /// pending end IDs 0 and 1. An item without "=", or starting with it, becomes a positional
        /// member. In "hp==3" the second "=" is stripped, leaving a Set filter with value 3. In
        /// "hp+=2" the "+" is moved from the id into the Plus operator.
        /// </summary>
        private void ParseMember(string item)
        {
            for (int i = 0; i < connectionMarks.Length; i++)
            {
                int mark = item.IndexOf(connectionMarks[i]);
                if (mark > 0 && IsNumber(item.Substring(0, mark)) && IsNumber(item.Substring(mark + connectionMarks[i].Length)))
                {
                    Type = connectionTypes[i];
                    startID = int.Parse(item.Substring(0, mark));
                    endID = int.Parse(item.Substring(mark + connectionMarks[i].Length));
                    return;
                }
            }

            int equals = IndexOutsideQuotes(item, '=');
            if (equals <= 0)
            {
                Members.Add(ParseValue("", PCNOperator.Set, item));
                return;
            }

            string id = item.Substring(0, equals).Trim();
            string value = item.Substring(equals + 1).Trim();
            PCNOperator op = PCNOperator.Set;
            if (value.StartsWith("="))
            {
                value = value.Substring(1).Trim();
            }
            else if (id.EndsWith("+") || id.EndsWith("-") || id.EndsWith("*") || id.EndsWith("/"))
            {
                switch (id[id.Length - 1])
                {
                    case '+':
                        op = PCNOperator.Plus;
                        break;
                    case '-':
                        op = PCNOperator.Minus;
                        break;
                    case '*':
                        op = PCNOperator.Multiply;
                        break;
                    default:
                        op = PCNOperator.Divide;
                        break;
                }
                id = id.Substring(0, id.Length - 1).Trim();
            }

            // Numeric Set values of x, y and x1 to y3 go into Vertices, for example "x2=4" sets
            // Vertices[2].X to 4. With an operator or a non-numeric value they stay ordinary
            // members.
            if ((id == "x" || id == "y" || (id.Length == 2 && (id[0] == 'x' || id[0] == 'y') && id[1] >= '1' && id[1] <= '3')) && op == PCNOperator.Set)
            {
                object number = PhantomComponentNotation.StringToValue(value);
                if (number is int || number is float)
                {
                    int vertex = id.Length == 1 ? 0 : id[1] - '0';
                    if (id[0] == 'x')
                    {
                        Vertices[vertex].X = Convert.ToSingle(number);
                    }
                    else
                    {
                        Vertices[vertex].Y = Convert.ToSingle(number);
                    }
                    return;
                }
            }

            Members.Add(ParseValue(id, op, value));
        }

        /// <summary>
        /// Text that component notation cannot read, other than "" or "null", becomes an expression
        /// evaluated in the parent's context, with its source kept in Text.
        /// </summary>
        private Member ParseValue(string id, PCNOperator op, string text)
        {
            text = text.Trim();
            object value = PhantomComponentNotation.StringToValue(text);
            Member member = new Member(id, op, value);
            if (value == null && text != "" && text != "null")
            {
                member.Value = new EvaluatedValue(text, ParentExpression != null ? ParentExpression.Context : null);
                member.Text = text;
            }
            return member;
        }

        /// <summary>
        /// Accepts digits only, with no sign, so a negative replace ID or "-1&gt;2" is not
        /// recognized as a number.
        /// </summary>
        private static bool IsNumber(string text)
        {
            text = text.Trim();
            if (text.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each double quote toggles the quoted state, so the character is skipped inside quoted
        /// strings; escaped quotes are not treated specially.
        /// </summary>
        private static int IndexOutsideQuotes(string text, char c)
        {
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (text[i] == c && !inQuotes)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
