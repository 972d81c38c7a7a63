/*
 * Holds an ordered list of symbols that form a string, graph, tile map, shape or Voronoi diagram.
 * It reads them from text, writes them back, finds rule matches and rewrites them in place. Text
 * enters through Parse, which reads an optional type prefix and size, splits the rest into
 * symbols, then assigns replace IDs and relinks them in the way each type needs. Rule application
 * runs FindTransformations to collect matches, then Transform marks the matched symbols by replace
 * ID, swaps in a clone of the replacement and calls ConnectAfterTransform to rebuild edge and
 * containment lists. Replace IDs, Mark values and each symbol's Index (kept equal to its list
 * position by SetIndices) are the shared state most methods depend on. Errors and status messages
 * go into the context's Errors and Results lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PhantomGrammar.Utils;
using PhantomGrammar.Voronoi;
using Microsoft.Xna.Framework;

namespace PhantomGrammar.GrammarCore
{
	
	/// <summary>
	/// Symbols are kept in a meaningful order: reading order for strings, and row-major order for
	/// tile maps, where cell (x, y) sits at x + y * Width.
	/// </summary>
	public class Expression
	{
        /// <summary>
        /// Selects which matcher, marker and combine path the other methods dispatch to; Parse sets
        /// it from a text prefix, and Clear leaves it unchanged.
        /// </summary>
        public ExpressionType Type;
        public bool IsAlphabet;
        /// <summary>
        /// OpenFile checks this for null before reporting; most other reporting paths write to it
        /// directly.
        /// </summary>
        public readonly GenerationModule Context;
        /// <summary>
        /// Each symbol's Index is meant to equal its position here; SetIndices restores that after
        /// inserts and removals.
        /// </summary>
        public List<Symbol> Symbols;
        /// <summary>
        /// Set by SaveFile and by a successful OpenFile.
        /// </summary>
        public string FileName = "";
        /// <summary>
        /// Grid width for tile maps and the right edge of the bounding box for Voronoi diagrams;
        /// Clear resets it to 1.
        /// </summary>
        public int Width = 1;
        /// <summary>
        /// Grid height for tile maps and the bottom edge of the Voronoi bounding box; Clear resets
        /// it to 1.
        /// </summary>
        public int Height = 1;
        /// <summary>
        /// Filled by PopulateNonTerminals and set back to null at the end of each type branch in
        /// Parse.
        /// </summary>
        internal List<Symbol> NonTerminals;
        /// <summary>
        /// Built by RecreateVoronoi and dropped by Clear, so it must be recomputed after the node
        /// set changes.
        /// </summary>
        internal VoronoiCore Voronoi;
        internal bool IteratingLSystem;
        public Instruction CurrentInstruction;

		/// <summary>
		/// Symbols must exist before Clear runs, because Clear empties it and resets Width, Height
		/// and Voronoi.
		/// </summary>
		public Expression(GenerationModule context, ExpressionType type)
		{
            Context = context;
            Symbols = new List<Symbol>();
            Clear();
            Type = type;
		}
		public Expression(GenerationModule context)
		    : this(context, ExpressionType.None)
		{
		}
        /// <summary>
        /// Parse may replace the None type when the text starts with a recognised prefix.
        /// </summary>
        public Expression(GenerationModule context, String description)
            : this(context, ExpressionType.None)
        {
            Parse(description);
        }
        public Expression Clone()
        {
            return Clone(Context);
        }
        /// <summary>
        /// Each symbol copies itself into e first; only once all copies exist does
        /// ConnectAfterClone run over them, so links can be resolved against the complete new list.
        /// Width, Height and Type are copied, but FileName and Voronoi are not.
        /// </summary>
        public Expression Clone(GenerationModule context)
        {
            Expression e;

            e = new Expression(context);
            e.Type = Type;
            e.Width = Width;
            e.Height = Height;

            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].Clone(e);
            }

            e.ConnectAfterClone();

            // A copy moved into another module has each symbol run CheckContext against the new
            // module.
            if (e.Context != Context)
            {
                e.CheckContext();
            }

            return e;
        }
        void CheckContext()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].CheckContext();
            }
        }
        /// <summary>
        /// Writes the single-line form with its type prefix, so OpenFile can read the file back
        /// through Parse, and returns that same text.
        /// </summary>
        public String SaveFile(string fileName)
        {
            string expression;
            FileName = fileName;
            expression = ToString();
            File.WriteAllText(fileName, expression);
            return expression;
        }
        /// <summary>
        /// A missing file leaves the current symbols untouched and only reports an error when a
        /// context exists.
        /// </summary>
        public void OpenFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                string expression = File.ReadAllText(fileName);

                Clear();
                Parse(expression);
                // Parse numbers the symbols through AutoSetReplaceIDs; clearing afterwards means a
                // loaded expression carries no replace IDs.
                ClearReplaceIDs();
                FileName = fileName;
                if (Context != null)
                {
                    Context.Results.Add("File '" + fileName + "' loaded.");
                }
            }
            else if(Context != null)
            {
                Context.Errors.Add("File not found '" + fileName + "'.");
            }
        }
        /// <summary>
        /// Type, FileName and NonTerminals keep their values; only the symbols, the size and the
        /// Voronoi data are reset.
        /// </summary>
        public void Clear()
        {
            Symbols.Clear();
            Width = 1;
            Height = 1;
            Voronoi = null;
        }
        /// <summary>
        /// Each non-empty line becomes one symbol wrapped in double quotes, so spaces inside a line
        /// never split it. With '\n' as separator, Windows line endings leave a trailing '\r' that
        /// the Trim removes, and a line holding only "\r" becomes the empty quoted symbol "\"\"".
        /// </summary>
        void ParseLines(string expression, char c)
        {
            string[] lines;
            lines = expression.Split(c);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length > 0)
                {
                    lines[i] = lines[i].Trim("\n\r".ToCharArray());
                    new Symbol(this, "\"" + lines[i] + "\"", true);
                }
            }

        }
        /// <summary>
        /// Text runs through three stages: an optional type prefix (with width and height for grids
        /// and Voronoi), splitting the body into symbols, then type-specific numbering and linking.
        /// Parsing an empty string only clears the expression.
        /// </summary>
        public void Parse(string expression)
        {
            int depth;
            int inQuotes;
            int i;
            int startOfSubstring;

            Clear();
            if (expression == "")
            {
                return;
            }
            // Prefixes are matched case-sensitively and must include the trailing space. Text
            // without a prefix keeps the current Type, so "a b" parsed into a graph stays a graph.
            if (expression.StartsWith("GRAPH "))
            {
                Type = ExpressionType.Graph;
                expression = expression.Remove(0, 6);
            }
            else if (expression.StartsWith("SHAPE "))
            {
                Type = ExpressionType.Shape;
                expression = expression.Remove(0, 6);
            }
            else if (expression.StartsWith("STRING "))
            {
                Type = ExpressionType.String;
                expression = expression.Remove(0, 7);
            }
            else if (expression.StartsWith("VORONOI "))
            {
                Type = ExpressionType.Voronoi;
                expression = expression.Remove(0, 8);
                // ParseWidthHeight removes the "W H " part; on failure the expression is left
                // empty with the new Type and an error in the context.
                if (!ParseWidthHeight(ref expression))
                {
                    return;
                }
            }
            else if (expression.StartsWith("TILEGRID "))
            {
                // "TILEGRID " and "TILEMAP " both give a tile map; ToString writes back only the
                // TILEMAP form.
                Type = ExpressionType.TileMap;
                expression = expression.Remove(0, 9);
                if (!ParseWidthHeight(ref expression))
                {
                    return;
                }
            }
            else if (expression.StartsWith("TILEMAP "))
            {
                Type = ExpressionType.TileMap;
                expression = expression.Remove(0, 8);
                if (!ParseWidthHeight(ref expression))
                {
                    return;
                }
            }

            // Any line break switches to one symbol per line and returns at once, skipping the
            // replace ID numbering and linking at the end of this method.
            if (expression.IndexOf('\n') >= 0)
            {
                ParseLines(expression, '\n');
                return;
            }
            if (expression.IndexOf('\r') >= 0)
            {
                ParseLines(expression, '\r');
                return;
            }

            // Splits on spaces at bracket depth 0 outside double quotes, with both '(' and '['
            // counting as opening brackets. For example a(b c) "d e" f gives the three symbols a(b
            // c), "d e" and f, because the first inner space is at depth 1 and the second is
            // inside quotes.
            for (depth = 0, inQuotes = 0, i = 0, startOfSubstring = 0; i < expression.Length; )
            {
                if (expression[i] == '(' && inQuotes == 0)
                {
                    depth++;
                }
                if (expression[i] == '[' && inQuotes == 0)
                {
                    depth++;
                }
                if (expression[i] == ')' && inQuotes == 0)
                {
                    depth--;
                }
                if (expression[i] == ']' && inQuotes == 0)
                {
                    depth--;
                }
                // Quotes toggle regardless of depth, and brackets inside quotes are not counted.
                if (expression[i] == '"')
                {
                    inQuotes = 1 - inQuotes;
                }
                // A space at the start or after another space is stepped over without ending a
                // symbol, so runs of spaces do not produce empty symbols.
                if (expression[i] == ' ' && (i == 0 || expression[i - 1] == ' '))
                {
                    i++;
                }
                else
                {
                    if (expression[i] == ' ' && depth == 0 && inQuotes == 0)
                    {
                        // Pieces ending at a split are trimmed before they become symbols.
                        new Symbol(this, expression.Substring(startOfSubstring, i - startOfSubstring).Trim(), true);
                        startOfSubstring = i + 1;
                    }
                    i++;
                }
            }
            // An unclosed bracket or quote drops the final piece. For example, in "a (b" the
            // symbol a is kept and "(b" is discarded.
            if (depth == 0 && inQuotes == 0)
            {
                new Symbol(this, expression.Substring(startOfSubstring), true);
            }
            // Shape expressions fall through with no numbering or linking. Tile maps are padded to
            // Width * Height cells. Voronoi diagrams are linked before RecreateVoronoi reads the
            // nodes and edges.
            switch (Type)
            {
                case ExpressionType.String:
                    AutoSetReplaceIDs();
                    NonTerminals = null;
                    return;
                case ExpressionType.None:
                case ExpressionType.Graph:
                    AutoSetReplaceIDs();
                    ConnectAfterTransform();
                    NonTerminals = null;
                    return;
                case ExpressionType.TileMap:
                    AutoSetReplaceIDs();
                    FillTileMap("undefined");
                    NonTerminals = null;
                    return;
                case ExpressionType.Voronoi:
                    AutoSetReplaceIDs();
                    ConnectAfterTransform();
                    NonTerminals = null;
                    RecreateVoronoi();
                    return;
            }
        }
        /// <summary>
        /// Steps up from startAt until no symbol holds that ID. For example, with IDs 0, 1 and 3 in
        /// use and startAt 0, it returns 2.
        /// </summary>
        internal int GetFirstAvailabeReplaceID(int startAt)
        {
            while (FindSymbolByReplaceID(startAt) != null)
            {
                startAt++;
            }
            return startAt;
        }
        /// <summary>
        /// Rebuilt from scratch on each call, so it reflects Terminal flags only at the time of the
        /// call.
        /// </summary>
        internal void PopulateNonTerminals()
        {
            NonTerminals = new List<Symbol>();
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (!Symbols[i].Terminal)
                {
                    NonTerminals.Add(Symbols[i]);
                }
            }
        }
        /// <summary>
        /// Pads the grid by cloning the last symbol, or a new symbol labelled with the argument
        /// when there are none. For example, a 2 by 2 map parsed from "a b" becomes a b b b. Extra
        /// symbols beyond Width * Height are left in place.
        /// </summary>
        void FillTileMap(string symbol)
        {
            Symbol last;

            if (Symbols.Count > 0)
            {
                last = Symbols[Symbols.Count - 1];
            }
            else
            {
                last = new Symbol(this, symbol, false);
            }

            int max = Width * Height;

            // The loop ends only because each Clone(this) adds a symbol to Symbols.
            while (Symbols.Count < max)
            {
                last.Clone(this);
            }
        }
        /// <summary>
        /// Expects "W H rest". Both numbers must be followed by a space, so "3 2" with nothing
        /// after it fails at the height. For example, "3 2 a b c" sets Width 3 and Height 2 and
        /// leaves "a b c".
        /// </summary>
        bool ParseWidthHeight(ref string expression)
        {
            int index;

            index = expression.IndexOf(' ');
            // An index of 0 means the text starts with a space, which is also treated as a missing
            // width.
            if (index <= 0)
            {
                Context.Errors.Add("Could not find tile map width.");
                return false;
            }
            else
            {
                // TryParse writes straight into Width, so a failed parse leaves Width at 0 rather
                // than its earlier value.
                if (!Int32.TryParse(expression.Substring(0, index), out Width))
                {
                    Context.Errors.Add("Tile map or Voronoi width is not a valid number.");
                    return false;
                }
                expression = expression.Substring(index + 1);
            }

            index = expression.IndexOf(' ');
            if (index <= 0)
            {
                Context.Errors.Add("Could not find tile map or Voronoi height.");
                return false;
            }
            else
            {
                if (!Int32.TryParse(expression.Substring(0, index), out Height))
                {
                    Context.Errors.Add("Tile map or Voronoi height is not a valid number.");
                    return false;
                }
                expression = expression.Substring(index + 1);
            }

            // The range checks run after both numbers are stored, so a rejected size still remains
            // in Width and Height.
            if (Width <= 0)
            {
                Context.Errors.Add("Tile map or Voronoi width should be larger than 0.");
                return false;
            }
            if (Height <= 0)
            {
                Context.Errors.Add("Tile map or Voronoi height should be larger than 0.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each symbol relinks against this expression first, then the Inputs, Outputs and
        /// containment lists are rebuilt from the edges' Start and End.
        /// </summary>
        public void ConnectAfterTransform()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].ConnectAfterTransform(this);
            }
            CreateInputsAndOutputs();
        }
        public void ConnectAfterClone()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].ConnectAfterClone(this);
            }
        }
        public void ClearReplaceIDs()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].ClearReplaceID();
            }
        }
        internal void ClearMarks()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].Mark = 0;
            }
        }
        /// <summary>
        /// Only marks at or above the threshold are reset. With threshold 2, marks 2 and 3 become 0
        /// while mark 1 is kept.
        /// </summary>
        internal void ClearMarks(int threshold)
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].Mark >= threshold)
                {
                    Symbols[i].Mark = 0;
                }
            }
        }
        /// <summary>
        /// Transform sets JustAdded on each symbol it inserts; this resets the flag on every
        /// symbol.
        /// </summary>
        public void ClearJustAdded()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].JustAdded = false;
            }
        }
        /// <summary>
        /// Many lookups use Index as a list position (MoveSymbolToIndex, RecreateVoronoi, FoldInto,
        /// RemoveBrokenEdges), so this must run after any insert or removal.
        /// </summary>
        public void SetIndices()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].Index = i;
            }
        }
        public override string ToString()
        {
            return ToString(false, false);
        }
        /// <summary>
        /// Builds the type prefix, then the size for grids and Voronoi diagrams, then the symbols
        /// separated by a space or a newline. The newline form is read back by Parse as one symbol
        /// per line.
        /// </summary>
        public string ToString(bool hideType, bool multipleLines)
        {
            string output;
            int i;

            output = "";
            if (!hideType)
            {
                output += TypeString(Type);
                if (Type == ExpressionType.TileMap || Type == ExpressionType.Voronoi)
                {
                    output += Width + " " + Height + " ";
                }
            }
            for (i = 0; i < Symbols.Count; i++)
            {
                output += Symbols[i].ToString();
                if (i < Symbols.Count - 1)
                {
                    if (multipleLines)
                    {
                        output += "\n";
                    }
                    else
                    {
                        output += " ";
                    }
                }
            }
            // Trailing spaces and newlines are stripped, including the space after a prefix when
            // there are no symbols. An empty 2 by 2 tile map is written as "TILEMAP 2 2".
            while (output.Length > 0 && (output[output.Length - 1] == '\n' || output[output.Length - 1] == ' '))
            {
                output = output.Substring(0, output.Length - 1);
            }
            return output;
        }

        /// <summary>
        /// None gives an empty prefix, so such expressions are written without one and Parse keeps
        /// the reader's current type.
        /// </summary>
        public static string TypeString(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.String:
                    return "STRING ";
                case ExpressionType.Graph:
                    return "GRAPH ";
                case ExpressionType.TileMap:
                    return "TILEMAP ";
                case ExpressionType.Shape:
                    return "SHAPE ";
                case ExpressionType.Voronoi:
                    return "VORONOI ";
            }
            return "";
        }
        /// <summary>
        /// Linear scan that returns the first symbol in list order with that ID, or null when none
        /// matches.
        /// </summary>
        public Symbol FindSymbolByReplaceID(int id)
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].ReplaceID == id)
                {
                    return Symbols[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the symbol with the lowest ReplaceID; on ties the earliest one wins. Negative
        /// IDs take part in the comparison. Returns null when the list is empty or every ID is
        /// int.MaxValue.
        /// </summary>
        public Symbol FindFirstReplaceID()
        {
            int min;
            Symbol minSymbol;

            min = int.MaxValue;
            minSymbol = null;
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].ReplaceID < min)
                {
                    minSymbol = Symbols[i];
                    min = minSymbol.ReplaceID;
                }
            }

            return minSymbol;
        }
        
        /// <summary>
        /// Voronoi diagrams are matched as graphs, and None uses the string matcher through the
        /// default branch.
        /// </summary>
        public bool IncludesPattern(Expression pattern)
        {
            switch (Type)
            {
                case ExpressionType.Voronoi:
                case ExpressionType.Graph:
                    return FindInGraph.FindGraph(this, pattern);
                case ExpressionType.TileMap:
                    return FindInTileMap.FindTileMap(this, pattern);
                case ExpressionType.Shape:
                    return FindInShape.FindShape(this, pattern);
                case ExpressionType.String:
                default:
                    return FindInString.FindString(this, pattern);
            }
        }
        /// <summary>
        /// Each matcher appends the matches of rule.Left into the fresh list returned here.
        /// </summary>
        public List<Transformation> FindTransformations(Rule rule)
        {
            List<Transformation> result;

            result = new List<Transformation>();
            switch (Type)
            {
                case ExpressionType.Voronoi:
                case ExpressionType.Graph:
                    FindInGraph.FindGraph(result, this, rule, rule.Left);
                    break;
                case ExpressionType.TileMap:
                    FindInTileMap.FindTileMap(result, this, rule, rule.Left);
                    break;
                case ExpressionType.Shape:
                    FindInShape.FindShape(result, this, rule, rule.Left);
                    break;
                case ExpressionType.String:
                default:
                    FindInString.FindString(result, this, rule, rule.Left);
                    break;
            }

            return result;
        }
        /// <summary>
        /// Only the graph matcher receives asCellularAutomate; the other matchers get just the
        /// start symbol.
        /// </summary>
        public List<Transformation> FindTransformations(Rule rule, Symbol startFrom, bool asCellularAutomate)
        {
            List<Transformation> result;

            result = new List<Transformation>();
            switch (Type)
            {
                case ExpressionType.Voronoi:
                case ExpressionType.Graph:
                    FindInGraph.FindGraph(result, this, rule, rule.Left, startFrom, asCellularAutomate);
                    break;
                case ExpressionType.TileMap:
                    FindInTileMap.FindTileMap(result, this, rule, rule.Left, startFrom);
                    break;
                case ExpressionType.Shape:
                    FindInShape.FindShape(result, this, rule, rule.Left, startFrom);
                    break;
                case ExpressionType.String:
                default:
                    FindInString.FindString(result, this, rule, rule.Left, startFrom);
                    break;
            }

            return result;
        }
        /// <summary>
        /// Only graphs and Voronoi diagrams keep these lists. The first pass empties or creates
        /// every symbol's Inputs, Outputs and Contains lists and clears its Container, so the
        /// second pass builds them from nothing.
        /// </summary>
        public void CreateInputsAndOutputs()
        {
            if (Type != ExpressionType.Graph && Type != ExpressionType.Voronoi)
            {
                return;
            }
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].Inputs == null)
                {
                    Symbols[i].Inputs = new List<Symbol>();
                }
                else
                {
                    Symbols[i].Inputs.Clear();
                }
                if (Symbols[i].Outputs == null)
                {
                    Symbols[i].Outputs = new List<Symbol>();
                }
                else
                {
                    Symbols[i].Outputs.Clear();
                }
                Symbols[i].Container = null;
                if (Symbols[i].Contains == null)
                {
                    Symbols[i].Contains = new List<Symbol>();
                }
                else
                {
                    Symbols[i].Contains.Clear();
                }
            }
            // An edge is listed in its start's Outputs and its end's Inputs. A containment edge
            // also makes End's Container its Start, unless IsContainedBy already reports that link
            // from a container set earlier in this same pass.
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].IsEdge() && Symbols[i].Start != null)
                {
                    Symbols[i].Start.Outputs.Add(Symbols[i]);
                }
                if (Symbols[i].IsEdge() && Symbols[i].End != null)
                {
                    Symbols[i].End.Inputs.Add(Symbols[i]);
                }
                if (Symbols[i].Type == SymbolType.ContainmentEdge && Symbols[i].End != null && Symbols[i].Start != null && !Symbols[i].End.IsContainedBy(Symbols[i].Start))
                {
                    Symbols[i].End.Container = Symbols[i].Start;
                    Symbols[i].Start.Contains.Add(Symbols[i].End);
                }
            }
        }
        /// <summary>
        /// Returns a flat array of triples: list index, replace ID and mark, for every symbol with
        /// a non-negative ID. For example, IDs 5 and 7 on symbols 0 and 2 with marks 0 and 1 give
        /// [0, 5, 0, 2, 7, 1].
        /// </summary>
        internal int[] GetReplaceIDs()
        {
            int count;
            int i;

            count = 0;
            for (i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].ReplaceID >= 0)
                {
                    count++;
                }
            }

            int[] replaceIDs;

            replaceIDs = new int[count * 3];
            count = 0;
            for (i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].ReplaceID >= 0)
                {
                    replaceIDs[count] = i;
                    replaceIDs[count + 1] = Symbols[i].ReplaceID;
                    replaceIDs[count + 2] = Symbols[i].Mark;
                    count += 3;
                }
            }
            return replaceIDs;
        }
        /// <summary>
        /// Works only while the symbol order matches the order at snapshot time, since the triples
        /// store list positions. Symbols not in the snapshot have their replace IDs cleared, but
        /// their marks are kept.
        /// </summary>
        internal void RestoreReplaceIDs(int[] replaceIDs)
        {
            ClearReplaceIDs();
            for (int i = 0; i < replaceIDs.Length; i += 3)
            {
                Symbols[replaceIDs[i]].ReplaceID = replaceIDs[i + 1];
                Symbols[replaceIDs[i]].Mark = replaceIDs[i + 2];
            }
        }
        /// <summary>
        /// Sets replace IDs on the symbols a transformation will rewrite. It uses one of three
        /// sources: IDs copied by position from a marked expression, type-specific marking from
        /// StartIndex, or a saved snapshot.
        /// </summary>
        internal void MarkForTransformation(Transformation transformation)
        {
            if (transformation.MarkedExpression != null)
            {
                // Copies by position, so the marked expression must list its symbols in the same
                // order and have no more of them than this one.
                for (int i = 0; i < transformation.MarkedExpression.Symbols.Count; i++)
                {
                    Symbols[i].ReplaceID = transformation.MarkedExpression.Symbols[i].ReplaceID;
                }
                return;
            }
            if (transformation.StartIndex >= 0)
            {
                // For graphs and Voronoi diagrams with a start index nothing is marked here, so
                // the IDs already on the symbols are used.
                switch (Type)
                {
                    case ExpressionType.TileMap:
                        FindInTileMap.MarkForTransformation(this, transformation.ReplaceWith.Expression, transformation.Rule.StartX, transformation.Rule.StartY, transformation);
                        return;
                    case ExpressionType.Voronoi:
                    case ExpressionType.Graph:
                        break;
                    case ExpressionType.String:
                    case ExpressionType.Shape:
                    default:
                        FindInString.MarkForTransformation(this, transformation.Rule.Left, transformation);
                        return;
                }
            }
            else if (transformation.ReplaceIDs != null)
            {
                RestoreReplaceIDs(transformation.ReplaceIDs);
            }
        }
        /// <summary>
        /// Replaces the symbols matched by a rule with the replacement side. It marks the match by
        /// replace ID, clones the replacement so the rule is not changed, and resolves "=N" labels.
        /// It then rewrites or removes each marked symbol and inserts replacement symbols that have
        /// no counterpart. Shapes are handled entirely by FindInShape.
        /// </summary>
        public virtual bool Transform(Transformation transformation)
        {
            if (Type == ExpressionType.Shape)
            {
                return FindInShape.Transform(this, transformation);
            }

            Expression with;

            with = transformation.ReplaceWith.Expression;
            MarkForTransformation(transformation);
            with = with.Clone();

            // A label "=N" takes the label of this expression's symbol with replace ID N. For
            // example, "=2" becomes "door" when the symbol with ID 2 is labelled door. Non-numeric
            // or unmatched references keep their label.
            for (int i = 0; i < with.Symbols.Count; i++)
            {
                if (with.Symbols[i].Label.StartsWith("="))
                {
                    string numString = with.Symbols[i].Label.Substring(1);
                    int num = -1;
                    if (Int32.TryParse(numString, out num))
                    {
                        Symbol refSymbol = FindSymbolByReplaceID(num);
                        if (refSymbol != null)
                        {
                            with.Symbols[i].Label = refSymbol.Label;
                        }
                    }
                }
            }
            
            //replace left with right
            int x;
            int firstID = int.MaxValue;
            int firstIndex = -1;
            Symbol subSymbol;
            Symbol first = null;
            
            // Walks backwards so RemoveAt(i) never shifts a symbol that is still to be visited.
            // Because the walk is backwards, firstIndex ends up as the position of the last marked
            // symbol in list order.
            for (int i = Symbols.Count - 1; i >= 0; i--)
            {
                if (Symbols[i].ReplaceID >= 0)
                {
                    if (firstIndex < 0)
                    {
                        firstIndex = i;
                    }
                    if (Symbols[i].ReplaceID < firstID)
                    {
                        firstID = Symbols[i].ReplaceID;
                        first = Symbols[i];
                    }
                    // A replacement symbol with the same ID keeps the slot; a missing one, or one
                    // with an empty or "\"\"" label, means the matched symbol is removed.
                    subSymbol = with.FindSymbolByReplaceID(Symbols[i].ReplaceID);
                    if (subSymbol != null && subSymbol.Label != "" && subSymbol.Label != "\"\"")
                    {
                        if (Type == ExpressionType.TileMap)
                        {
                            int id;

                            id = Symbols[i].ReplaceID;
                            // For tile maps, the slot is first replaced by the container under it
                            // for as long as that container's ReplaceID is int.MaxValue. The
                            // original ID, index and parent are then put back on the symbol now in
                            // the slot.
                            while (Symbols[i].Container != null && Symbols[i].Container.ReplaceID == int.MaxValue)
                            {
                                Symbols[i] = Symbols[i].Container;
                            }
                            Symbols[i].ReplaceID = id;
                            Symbols[i].SetIndex(i);
                            Symbols[i].ParentExpression = this;

                        }
                        // A replacement tile that carries its own stack has that stack rebuilt
                        // under this cell by AddContainer before the cell takes the top symbol.
                        if (subSymbol.Container != null && Type == ExpressionType.TileMap)
                        {
                            AddContainer(Symbols[i], subSymbol.Container);
                            Symbols[i].TransformInto(subSymbol, false, transformation.Orientation, transformation.Mirrored);
                        }
                        else if (Type == ExpressionType.TileMap && Symbols[i].Container != null && subSymbol.Label == "undefined")
                        {
                            Symbols[i] = Symbols[i].Container;
                        }
                        else
                        {
                            // When the symbol cannot be changed in place, a fresh clone is used.
                            // Clone(this) leaves the copy at the end of Symbols, so it is placed
                            // into slot i and the tail entry dropped.
                            if (!Symbols[i].TransformInto(subSymbol, false, transformation.Orientation, transformation.Mirrored))
                            {
                                Symbol last = subSymbol.Clone(this);
                                Symbols[i] = last;
                                Symbols.RemoveAt(Symbols.Count - 1);
                                SetIndices();
                            }
                        }

                        Symbols[i].EvaluateMembers();
                    }
                    else
                    {
                        //remove unnecessary symbols:
                        if (Type == ExpressionType.Voronoi)
                        {
                            // Voronoi diagrams keep every matched symbol; the removal is only
                            // reported as an error.
                            Context.Errors.Add("Error: cannot remove nodes or edges from a Voronoi diagram!");
                        }
                        else
                        {
                            // Before a graph node with both a container and contents is removed,
                            // its outgoing containment edges are re-pointed to start at its
                            // container, and their end nodes are given that container.
                            if (Type == ExpressionType.Graph && Symbols[i].Container != null && Symbols[i].Contains != null && Symbols[i].Contains.Count > 0)
                            {
                                for (x = 0; x < Symbols[i].Outputs.Count; x++)
                                {
                                    if (Symbols[i].Outputs[x].Type == SymbolType.ContainmentEdge)
                                    {
                                        Symbols[i].Outputs[x].Start = Symbols[i].Container;
                                        Symbols[i].Container.Outputs.Add(Symbols[i].Outputs[x].Start);
                                        Symbols[i].Container.Contains.Add(Symbols[i].Outputs[x].End);
                                        Symbols[i].Outputs[x].End.Container = Symbols[i].Container;
                                    }

                                }
                            }
                            // Removed symbols drop out of the list, and SetIndices keeps the
                            // remaining Index values aligned for the later lookups.
                            Symbols.RemoveAt(i);
                            SetIndices();
                        }
                    }
                }
            }
            // previousID holds the replace ID of the last non-empty replacement symbol seen, so a
            // new string symbol is inserted right after it. For example, with replacement "a b c"
            // where only a and c matched, a new b goes just after a. A new symbol with no
            // predecessor goes to firstIndex.
            int previousID = -1;
            for (int i = 0; i < with.Symbols.Count; i++)
            {
                if (with.Symbols[i].Label != "" && with.Symbols[i].Label != "\"\"")
                {
                    //find existing symbol:
                    Symbol toMatch = FindSymbolByReplaceID(with.Symbols[i].ReplaceID);
                    // Only replacement symbols whose ID found no symbol in the expression are new;
                    // matched ones were handled in the first pass.
                    if (toMatch == null)
                    {
                        if (Type == ExpressionType.Voronoi)
                        {
                            Context.Errors.Add("Error: cannot add nodes or edges to a Voronoi diagram!");
                        }
                        else
                        {
                            Symbol construct;
                            // Clone(this) adds the copy to this expression. The copy is flagged
                            // JustAdded and its first vertex is set to NaN in X and Y.
                            construct = with.Symbols[i].Clone(this);
                            construct.JustAdded = true;
                            construct.EvaluateMembers();
                            construct.Vertices[0].X = float.NaN;
                            construct.Vertices[0].Y = float.NaN;
                            // Only strings reposition new symbols; in other types they stay where
                            // Clone placed them.
                            if (Type == ExpressionType.String)
                            {
                                if (previousID >= 0)
                                {
                                    Symbol s = FindSymbolByReplaceID(previousID);
                                    if (s != null)
                                    {
                                        MoveSymbolToIndex(construct, s.Index + 1);
                                    }
                                }
                                else
                                {
                                    MoveSymbolToIndex(construct, firstIndex);
                                }
                            }
                        }
                    }
                    previousID = with.Symbols[i].ReplaceID;
                }
            }

            // Edges of rewritten and new symbols are relinked and the graph lists rebuilt before
            // returning.
            ConnectAfterTransform();
            return true;
        }
		
		
        /// <summary>
        /// Recurses to the deepest container first, so the stack is rebuilt from the bottom up. At
        /// each level the symbol takes the form of that container, and a clone of it with no parent
        /// becomes its Container at the same Index.
        /// </summary>
        internal void AddContainer(Symbol symbol, Symbol container)
        {
            if (container.Container != null)
            {
                AddContainer(symbol, container.Container);
            }
            symbol.TransformInto(container, false);
            symbol.Container = symbol.Clone(null);
            symbol.Container.ParentExpression = this;
            symbol.Container.Index = symbol.Index;
        }
        /// <summary>
        /// Moves an existing symbol to a target position. It uses symbol.Index when that still
        /// points at the symbol and falls back to a search otherwise.
        /// </summary>
        void MoveSymbolToIndex(Symbol symbol, int index)
        {
            int i;
            
            i = -1;
            if (Symbols[symbol.Index] == symbol)
            {
                i = symbol.Index;
            }
            else
            {
                i = Symbols.IndexOf(symbol);
            }

            // Removing an earlier entry shifts the target down by one. For example, moving from 1
            // to 4 in a list of 6 inserts at 3, just before the symbol that was at 4.
            if(i<index){
                index--;
            }
            Symbols.RemoveAt(i);
            // Clamping to 0 covers a target of -1, as when Transform passes a firstIndex that
            // found no marked symbol.
            Symbols.Insert(Math.Max(index, 0), symbol);
            SetIndices();
        }
        /// <summary>
        /// Gives each symbol with a negative ID the lowest ID not yet used, moving upwards. For
        /// example, IDs [-1, 0, -1, 2] become [1, 0, 3, 2], because 0 and 2 are already taken when
        /// the gaps are filled.
        /// </summary>
        internal void AutoSetReplaceIDs()
        {
            int next;

            next = 0;
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].ReplaceID < 0)
                {
                    //find next unused id
                    while (FindSymbolByReplaceID(next) != null)
                    {
                        next++;
                    }
                    Symbols[i].ReplaceID = next;
                    next++;
                }
            }
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive instruction name. Unknown names return false;
        /// known names return true even when the handler only reported a syntax error.
        /// AddDistanceFrom and AddNormalizedDistanceFrom do nothing unless this is a graph.
        /// </summary>
        public bool ApplyInstruction(Instruction instruction)
        {
            switch (instruction.Name)
            {
                case "ConnectNeighbors":
                    GraphTools.ConnectNeighbors(this, instruction.Parameters);
                    break;
                case "KeepTopOfStack":
                    TileMapTools.KeepTopOfStack(this);
                    break;
                case "FloodFill":
                    TileMapTools.FloodFill(this, instruction.Parameters);
                    break;
                case "FindLargestArea":
                    TileMapTools.FindLargestArea(this, instruction.Parameters);
                    break;
                case "LockBehind":
                    GraphTools.LockBehind(this, instruction.Parameters);
                    break;
                case "Compartmentalize":
                    TileMapTools.Compartmentalize(this, instruction.Parameters);
                    break;
                case "ConnectCompartments":
                    TileMapTools.ConnectCompartments(this);
                    break;
                case "KeepLargest":
                    GraphTools.KeepLargest(this);
                    break;
                case "RemoveMembers":
                    RemoveMembers(instruction.Parameters);
                    break;
                case "RenameMembers":
                    RenameMembers(instruction.Parameters);
                    break;
                case "RemoveAllMembers":
                    RemoveAllMembers();
                    break;
                case "AddIndexMembers":
                    AddIndexMembers();
                    break;
                case "AddDistanceFrom":
                    if (Type == ExpressionType.Graph)
                    {
                        GraphTools.AddDistanceFrom(this, instruction.Parameters);
                    }
                    break;
                case "AddNormalizedDistanceFrom":
                    if (Type == ExpressionType.Graph)
                    {
                        GraphTools.AddNormalizedDistanceFrom(this, instruction.Parameters);
                    }
                    break;
                case "ReplaceLabels":
                    ReplaceLabels(instruction.Parameters);
                    break;
                case "RemoveBrokenEdges":
                    RemoveBrokenEdges();
                    break;
                case "TransformSymbols":
                    TransformSymbols(instruction.Parameters);
                    break;
                case "DeleteSymbols":
                    DeleteSymbols(instruction.Parameters);
                    break;
                case "CloneOutputs":
                    CloneOutputs(instruction.Parameters);
                    break;
                case "CloneInputs":
                    CloneInputs(instruction.Parameters);
                    break;
                case "CloneConnections":
                    // CloneConnections runs both handlers with the same parameter list, outputs
                    // first.
                    CloneOutputs(instruction.Parameters);
                    CloneInputs(instruction.Parameters);
                    break;
                case "MarkPath":
                    if (Type == ExpressionType.Graph || Type == ExpressionType.Voronoi)
                    {
                        GraphTools.MarkPath(this, instruction.Parameters);
                    }
                    else if (Type == ExpressionType.TileMap)
                    {
                        TileMapTools.MarkPath(this, instruction.Parameters);
                    }
                    else
                    {
                        Context.Errors.Add("markPath command can only be executed on tile maps, graphs or Voronoi graphs.");
                        return false;
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Copies the outgoing edges of one node, with their end nodes, onto another node, both
        /// found by replace ID. With only two parameters the edge filter stays "", so only edges
        /// labelled "" are copied, while "*" copies all of them.
        /// </summary>
        void CloneOutputs(List<object> parameters)
        {
            int sourceID, targetID;
            string edge;
            
            sourceID = 0;
            targetID = 0;
            edge = "";
            if (parameters.Count < 2 || parameters.Count > 3 || !Instruction.ParamToInt(parameters[0], ref sourceID) || !Instruction.ParamToInt(parameters[1], ref targetID) || (parameters.Count == 3 && !Instruction.ParamToString(parameters[2], ref edge)))
            {
                Context.Errors.Add("Syntax Error: use CloneOutputs(inty sourceID, int targetID, string edge = \"\").");
                return;
            }

            Symbol source, target;

            source = FindSymbolByReplaceID(sourceID);
            target = FindSymbolByReplaceID(targetID);
            if(source == null)
            {
                Context.Errors.Add("CloneOutputs instruction could not find node with replace ID " + sourceID + ".");
                return;
            }
            if (target== null)
            {
                Context.Errors.Add("CloneOutputs instruction could not find node with replace ID " + targetID + ".");
                return;
            }
            // source.Outputs is not rebuilt until CreateInputsAndOutputs at the end, so the edges
            // added here do not lengthen this loop.
            for (int i = 0; i < source.Outputs.Count; i++)
            {
                if (edge == null || edge == "*" || edge == source.Outputs[i].Label)
                {
                    Symbol endClone, edgeClone;
                    // Both copies get no replace ID and the edge's data is cleared. The edge is
                    // then re-pointed from the target to the copied end node, and the copies go
                    // into the target's own expression.
                    endClone = source.Outputs[i].End.Clone(target.ParentExpression);
                    edgeClone = source.Outputs[i].Clone(target.ParentExpression);
                    endClone.ReplaceID = -1;
                    edgeClone.ReplaceID = -1;
                    edgeClone.ClearEdgeData();
                    edgeClone.End = endClone;
                    edgeClone.Start = target;
                }
            }
            SetIndices();
            CreateInputsAndOutputs();
        }
        /// <summary>
        /// Mirror of CloneOutputs for incoming edges: each copied edge runs from a copy of its
        /// start node to the target.
        /// </summary>
        void CloneInputs(List<object> parameters)
        {
            int sourceID, targetID;
            string edge;
            
            sourceID = 0;
            targetID = 0;
            edge = "";
            if (parameters.Count < 2 || parameters.Count > 3 || !Instruction.ParamToInt(parameters[0], ref sourceID) || !Instruction.ParamToInt(parameters[1], ref targetID) || (parameters.Count == 3 && !Instruction.ParamToString(parameters[2], ref edge)))
            {
                Context.Errors.Add("Syntax Error: use CloneOutputs(inty sourceID, int targetID, string edge = \"\").");
                return;
            }

            Symbol source, target;

            source = FindSymbolByReplaceID(sourceID);
            target = FindSymbolByReplaceID(targetID);
            if(source == null)
            {
                Context.Errors.Add("CloneOutputs instruction could not find node with replace ID " + sourceID + ".");
                return;
            }
            if (target== null)
            {
                Context.Errors.Add("CloneOutputs instruction could not find node with replace ID " + targetID + ".");
                return;
            }
            for (int i = 0; i < source.Inputs.Count; i++)
            {
                if (edge == null || edge == "*" || edge == source.Inputs[i].Label)
                {
                    Symbol startClone, edgeClone;
                    startClone = source.Inputs[i].Start.Clone(target.ParentExpression);
                    edgeClone = source.Inputs[i].Clone(target.ParentExpression);
                    startClone.ReplaceID = -1;
                    edgeClone.ReplaceID = -1;
                    edgeClone.ClearEdgeData();
                    edgeClone.Start = startClone;
                    edgeClone.End = target;
                }
            }
            SetIndices();
            CreateInputsAndOutputs();
        }
        /// <summary>
        /// Walks backwards and removes edges with a missing endpoint, or one whose Index is
        /// negative. Deleting code sets Index to -1 on removed symbols, which is how dangling edges
        /// are found. It does not reindex the remaining symbols itself.
        /// </summary>
        public int RemoveBrokenEdges()
        {
            int deleted;

            deleted = 0;
            for (int i = Symbols.Count - 1; i >= 0; i--)
            {
                if (Symbols[i].IsEdge())
                {
                    bool isBroken;

                    isBroken = false;
                    if (Symbols[i].Start == null || Symbols[i].End == null)
                    {
                        isBroken = true;
                    }
                    if (!isBroken)
                    {
                        if (Symbols[i].Start.Index < 0)
                        {
                            isBroken = true;
                        }

                    }
                    if (!isBroken)
                    {
                        if (Symbols[i].End.Index < 0)
                        {
                            isBroken = true;
                        }
                    }
                    if (isBroken)
                    {
                        Symbols[i].Index = -1;
                        Symbols.RemoveAt(i);
                        deleted++;
                    }
                }
            }

            Context.Results.Add(deleted + " edges(s) deleted.");
            return deleted;
        }
        /// <summary>
        /// Removes every symbol that matches a pattern parsed from the argument. Voronoi diagrams
        /// and tile maps are refused.
        /// </summary>
        public void DeleteSymbols(List<object> parameters)
        {
            string find;
            Symbol findSymbol;
            int deleted;

            find = "";
            if (parameters.Count != 1 || !Instruction.ParamToString(parameters[0], ref find))
            {
                Context.Errors.Add("Syntax Error: use DeleteSymbols(string find).");
                return;
            }
            if (Type == ExpressionType.Voronoi)
            {
                Context.Errors.Add("You cannot delete nodes or edges from a Voronoi diagram!");
                return;
            }
            if (Type == ExpressionType.TileMap)
            {
                Context.Errors.Add("You cannot delete nodes or edges from a Tile Grid!");
                return;
            }
            findSymbol = new Symbol(null, find, true);
            deleted = 0;

            for (int i = Symbols.Count - 1; i >= 0; i--)
            {
                // Each removed symbol gets Index -1 so that the RemoveBrokenEdges call below
                // recognises edges attached to it.
                if (Symbols[i].CompareTo(findSymbol, false))
                {
                    Symbols[i].Index = -1;
                    Symbols.RemoveAt(i);
                    deleted++;
                }
            }

            if (Type == ExpressionType.Graph)
            {
                deleted += RemoveBrokenEdges();
            }

            SetIndices();
            CreateInputsAndOutputs();
            Context.Results.Add(deleted + " symbol(s) deleted.");
        }
        /// <summary>
        /// Compares labels for exact equality; unlike DeleteSymbols and TransformSymbols, no
        /// pattern matching is used.
        /// </summary>
        public void ReplaceLabels(List<object> parameters)
        {
            string find, replace;
            int replaced;

            find = "";
            replace = "";
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref find) || !Instruction.ParamToString(parameters[1], ref replace))
            {
                Context.Errors.Add("Syntax Error: use ReplaceLabels(string find, string replace).");
                return;
            }
            replaced = 0;
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].Label == find)
                {
                    Symbols[i].Label = replace;
                    replaced++;
                }
            }
            Context.Results.Add(replaced + " symbols(s) changed.");
        }

        /// <summary>
        /// Matches symbols against a pattern and changes each match into the form given by the
        /// second argument. Both helper symbols are built in the module's stub expression.
        /// </summary>
        public void TransformSymbols(List<object> parameters)
        {
            string from, to;
            Symbol find, newType;
            int transformed;

            from = "";
            to = "";
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref from) || !Instruction.ParamToString(parameters[1], ref to))
            {
                Context.Errors.Add("Syntax Error: use TransformSymbols(string find, string transformation).");
                return;
            }

            transformed = 0;
            find = new Symbol(Context.ExpressionStub, from, true);
            newType = new Symbol(Context.ExpressionStub, to, true);

            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].CompareTo(find, false))
                {
                    Symbols[i].TransformInto(newType, true);
                    transformed++;
                }
            }

            Context.Results.Add(transformed + " symbols(s) transformed.");
        }

        /// <summary>
        /// Exact label match; returns the first in list order or null.
        /// </summary>
        internal Symbol FindFirstSymbol(string label)
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].Label == label)
                {
                    return Symbols[i] ;
                }
            }

            return null;
        }

        /// <summary>
        /// Tile maps only. Because cells are row-major, rows are trimmed from or appended to the
        /// end of the list. New cells come from the default symbol and then get free replace IDs.
        /// </summary>
        internal void ChangeHeight(int v, string defaultSymbol)
        {
            if (Type == ExpressionType.TileMap)
            {
                Height = v;
                int max = Width * Height;

                while (Symbols.Count > max)
                {
                    Symbols.RemoveAt(max);
                }

                // Ends only because each new Symbol(this, ...) joins Symbols.
                while (Symbols.Count < max)
                {
                    new Symbol(this, defaultSymbol, true);
                }

                AutoSetReplaceIDs();
            }
        }
        /// <summary>
        /// Tile maps only. Rebuilds the list row by row: each row keeps its first min(Width, v)
        /// cells and gets new default cells up to v. For example, width 3 to 2 with height 2 keeps
        /// the old cells 0, 1, 3 and 4.
        /// </summary>
        internal void ChangeWidth(int v, string defaultSymbol)
        {
            if (Type == ExpressionType.TileMap)
            {
                List<Symbol> newSymbols;

                newSymbols = new List<Symbol>();
                if (Symbols.Count == 0)
                {
                    new Symbol(this, defaultSymbol, true);
                }
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width && x < v; x++)
                    {
                        newSymbols.Add(Symbols[x + y * Width]);
                    }
                    for (int x = Width; x < v; x++)
                    {
                        Symbol newSymbol;

                        newSymbol = new Symbol(this, defaultSymbol, true);
                        newSymbols.Add(newSymbol);
                    }
                }
                Symbols = newSymbols;
                SetIndices();
                Width = v;

                AutoSetReplaceIDs();
            }
        }

        /// <summary>
        /// Removes every edge into or out of the node but keeps the node itself. The node's Inputs
        /// and Outputs are not touched until CreateInputsAndOutputs rebuilds them at the end.
        /// </summary>
        public void RemoveEdges(Symbol node)
        {
            for (int i = 0; i < node.Inputs.Count; i++)
            {
                node.Inputs[i].Index = -1;
                Symbols.Remove(node.Inputs[i]);
            }
            for (int i = 0; i < node.Outputs.Count; i++)
            {
                node.Outputs[i].Index = -1;
                Symbols.Remove(node.Outputs[i]);
            }
            SetIndices();
            CreateInputsAndOutputs();
        }

        /// <summary>
        /// Each symbol takes the form of the first alphabet symbol with the same label; labels
        /// missing from the alphabet are left as they are.
        /// </summary>
        public void AlphabetTransform(Expression alphabet)
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbol found;

                found = alphabet.FindFirstSymbol(Symbols[i].Label);
                if (found != null)
                {
                    Symbols[i].TransformInto(found, true);
                }
            }
        }

        /// <summary>
        /// Only string expressions accept appended symbols. A non-string source contributes only
        /// its non-edge symbols, in source order.
        /// </summary>
        public void Append(Expression source)
        {
            if (Type == ExpressionType.String && source.Type == ExpressionType.String)
            {
                for (int i = 0; i < source.Symbols.Count; i++)
                {
                    source.Symbols[i].Clone(this);
                }
                SetIndices();
            }
            if (Type == ExpressionType.String && source.Type != ExpressionType.String)
            {
                for (int i = 0; i < source.Symbols.Count; i++)
                {
                    if (!source.Symbols[i].IsEdge())
                    {
                        source.Symbols[i].Clone(this);
                    }
                }
                SetIndices();
            }
        }

        /// <summary>
        /// Tile maps combine with any source. Voronoi diagrams accept Voronoi or graph sources, and
        /// graphs accept only graphs; other pairings change nothing.
        /// </summary>
        public void Combine(Expression source)
        {

            switch (Type)
            {
                case ExpressionType.TileMap:
                    CombineTileMaps(source);
                    break;
                case ExpressionType.Voronoi:
                    if (source.Type == ExpressionType.Voronoi)
                    {
                        CombineVoronoi(source);
                    }
                    else if (source.Type == ExpressionType.Graph)
                    {
                        CombineGraph(source);
                    }
                    break;
                case ExpressionType.Graph:
                    if (source.Type == ExpressionType.Graph)
                    {
                        CombineGraph(source);
                    }
                    break;
            }
        }

        /// <summary>
        /// Pairs symbols by position and copies each source member whose ID this symbol lacks.
        /// Symbols beyond the source's count get nothing.
        /// </summary>
        public void CopyNewMembers(Expression source)
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (i < source.Symbols.Count)
                {
                    for (int j = 0; j < source.Symbols[i].Members.Count; j++)
                    {
                        if (!Symbols[i].HasMember(source.Symbols[i].Members[j].ID))
                        {
                            Symbols[i].Members.Add(source.Symbols[i].Members[j].Clone());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The early return needs both types to differ from TileMap. The count check then requires
        /// the two to line up cell for cell.
        /// </summary>
        public void Stack(Expression source)
        {
            if (Type != ExpressionType.TileMap && source.Type != ExpressionType.TileMap)
            {
                return;
            }
            if (Symbols.Count != source.Symbols.Count)
            {
                return;
            }
            for (int i = 0; i < Symbols.Count; i++)
            {
                // "*" and "undefined" in the source leave the cell alone. Any other label pushes
                // the current cell down as a Container clone and puts the source symbol on top.
                if (source.Symbols[i].Label != "*" && source.Symbols[i].Label != "undefined")
                {
                    Symbols[i].Container = Symbols[i].Clone(null);
                    Symbols[i].Container.Index = Symbols[i].Index;
                    Symbols[i].TransformInto(source.Symbols[i], true);
                }
            }
        }
        /// <summary>
        /// Same cell-for-cell rules as Stack, but the old cell is overwritten rather than kept
        /// underneath.
        /// </summary>
        void CombineTileMaps(Expression source)
        {
            if (Type != ExpressionType.TileMap && source.Type != ExpressionType.TileMap)
            {
                return;
            }
            if (Symbols.Count != source.Symbols.Count)
            {
                return;
            }
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (source.Symbols[i].Label != "*" && source.Symbols[i].Label != "undefined")
                {
                    Symbols[i].TransformInto(source.Symbols[i], true);
                }
            }
        }
        /// <summary>
        /// Each node takes the form of the nearest source node. Several nodes that map to the same
        /// source node with a "children" list share those children. Edges then take the form of the
        /// source edge, in either direction, that joins the source nodes their endpoints map to.
        /// </summary>
        void CombineVoronoi(Expression source)
        {
            Dictionary<Symbol, List<Symbol>> sets;
            int si;

            sets = new Dictionary<Symbol, List<Symbol>>();
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (!Symbols[i].IsEdge())
                {
                    si = source.MatchPosition(Symbols[i].Vertices[0]);
                    if (si >= 0)
                    {
                        Symbol match;

                        match = source.Symbols[si];
                        Symbols[i].TransformInto(match, true);

                        if (match.GetMemberValue("children", null as List<Object>) != null && match != Symbols[i])
                        {
                            if (!sets.ContainsKey(match))
                            {
                                sets[match] = new List<Symbol>();
                            }
                            sets[match].Add(Symbols[i]);
                        }
                    }
                }
            }

            // Children are dealt round-robin. For example, a source node with children [a, b, c]
            // matched by two nodes gives the first a and c and the second b.
            foreach (KeyValuePair<Symbol, List<Symbol>> kvp in sets)
            {
                List<Object> originalSource;

                originalSource = (kvp.Key.GetMemberValue("children", null as List<Object>));
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    kvp.Value[i].GetMemberValue("children", null as List<Object>).Clear();
                }

                for (int i = 0; i < originalSource.Count; i++)
                {
                    int j;

                    j = i % kvp.Value.Count;

                    kvp.Value[j].GetMemberValue("children", null as List<Object>).Add(originalSource[i]);
                }
            }

            int sj, sk;

            // Edges whose endpoints map to the same source node, or to none, are left unchanged.
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].IsEdge())
                {
                    sj = source.MatchPosition(Symbols[i].Start.Vertices[0]);
                    sk = source.MatchPosition(Symbols[i].End.Vertices[0]);
                    if (sj >= 0 && sk >= 0 && sj != sk)
                    {
                        Symbol edge;

                        edge = null;
                        if (source.Symbols[sj].Outputs != null)
                        {
                            for (int j = 0; j < source.Symbols[sj].Outputs.Count; j++)
                            {
                                if (source.Symbols[sj].Outputs[j].End == source.Symbols[sk])
                                {
                                    edge = source.Symbols[sj].Outputs[j];
                                    break;
                                }
                            }
                            if (edge == null)
                            {
                                for (int j = 0; j < source.Symbols[sj].Inputs.Count; j++)
                                {
                                    if (source.Symbols[sj].Inputs[j].Start == source.Symbols[sk])
                                    {
                                        edge = source.Symbols[sj].Inputs[j];
                                        break;
                                    }
                                }

                            }
                        }
                        if (edge != null)
                        {
                            Symbols[i].TransformInto(edge, true);
                        }
                    }
                }
            }

        }
        void CombineGraph(Expression source)
        {
            for (int i = 0; i < Symbols.Count && i < source.Symbols.Count; i++)
            {
                Symbols[i].TransformInto(source.Symbols[i], true);
            }
        }

        /// <summary>
        /// Computes a Voronoi diagram from the first vertex of every Node symbol within the box
        /// from (0, 0) to (Width, Height). It then links each cell back to its node, and each
        /// diagram edge to the graph edge between the two cells' nodes.
        /// </summary>
        internal void RecreateVoronoi()
        {
            List<Vertex> positions;

            positions = new List<Vertex>();

            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].Type == SymbolType.Node)
                {
                    positions.Add(new Vertex(Symbols[i].Vertices[0]));
                }
            }
            

            Voronoi = new VoronoiCore();
            Voronoi.Compute(positions, new Boundary(0, 0, Width, Height));

            List<VoronoiCell> cellsQueue;
            List<VoronoiEdge> edgesQueue;

            cellsQueue = new List<VoronoiCell>();
            cellsQueue.AddRange(Voronoi.Cells);

            edgesQueue = new List<VoronoiEdge>();
            edgesQueue.AddRange(Voronoi.Edges);

            for (int i = 0; i < Symbols.Count; i++)
            {
                if (!Symbols[i].IsEdge())
                {
                    for (int j = 0; j < cellsQueue.Count; j++)
                    {
                        // A cell belongs to a node when both coordinates differ by less than 1.
                        // Matched cells leave the queue, so each cell is claimed by one node at
                        // most.
                        if (System.Math.Abs(Symbols[i].Vertices[0].X - cellsQueue[j].Vertex.X) < 1 && System.Math.Abs(Symbols[i].Vertices[0].Y - cellsQueue[j].Vertex.Y) < 1)
                        {
                            cellsQueue[j].NodeIndex = i;
                            cellsQueue.RemoveAt(j);
                            break;
                        }
                    }
                }
            }

            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].IsEdge())
                {
                    for (int j = 0; j < edgesQueue.Count; j++)
                    {
                        if (edgesQueue[j].LeftCell != null && edgesQueue[j].RightCell != null)
                        {
                            // The comparison uses Start.Index and End.Index as list positions, so
                            // indices must be current. Either orientation of the cell pair matches
                            // the edge.
                            if ((edgesQueue[j].LeftCell.NodeIndex == Symbols[i].Start.Index && edgesQueue[j].RightCell.NodeIndex == Symbols[i].End.Index)
                                || (edgesQueue[j].RightCell.NodeIndex == Symbols[i].Start.Index && edgesQueue[j].LeftCell.NodeIndex == Symbols[i].End.Index))
                            {
                                edgesQueue[j].NodeIndex = i;
                                edgesQueue.RemoveAt(j);
                                break;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Returns the list index of the non-edge symbol nearest to the position by squared
        /// distance; ties go to the earliest. Returns -1 for other types or when there are no
        /// nodes.
        /// </summary>
        internal int MatchPosition(Vector2 position)
        {
            switch (Type)
            {
                case ExpressionType.Graph:
                case ExpressionType.Voronoi:
                    
                    int result;
                    float resultDistance;
                    

                    result = -1;
                    resultDistance = float.MaxValue;

                    for (int i = 0; i < Symbols.Count; i++)
                    {
                        if (!Symbols[i].IsEdge())
                        {
                            float d;

                            d = (Vector2.DistanceSquared(position, Symbols[i].Vertices[0]));
                            if (d < resultDistance)
                            {
                                resultDistance = d;
                                result = i;
                            }
                        }
                    }

                    return result;
            }

            return -1;
        }
        /// <summary>
        /// Builds a pattern expression from the selected list indices, with Voronoi selections
        /// becoming graphs. Selected symbols get temporary replace IDs 0 to n-1 in selection order,
        /// and all replace IDs on this expression are cleared at the end.
        /// </summary>
        public Expression ExtractSubExpression(int[] selected)
        {
            Expression result;
            if (selected.Length == 0)
            {
                return null;
            }
            switch (Type)
            {
                case ExpressionType.Voronoi:
                    result = new Expression(Context, ExpressionType.Graph);
                    break;
                default:
                    result = new Expression(Context, Type);
                    break;
            }

            ClearReplaceIDs();
            for (int i = 0; i < selected.Length; i++)
            {
                Symbols[selected[i]].ReplaceID = i;
            }

            switch (Type)
            {
                // Strings copy a contiguous run from the first selected symbol until n selected
                // symbols have been copied. Unselected symbols inside the run become "*". For
                // example, a b c d with selection {1, 3} gives b * d.
                case ExpressionType.String:
                {
                    
                    bool found;
                    int total;

                    found = false;
                    total = 0;
                    for (int i = 0; i < Symbols.Count; i++)
                    {
                        if (Symbols[i].ReplaceID >= 0)
                        {
                            found = true;
                        }
                        if (found)
                        {
                            Symbol c;

                            c = Symbols[i].Clone(result);
                            if (Symbols[i].ReplaceID >= 0)
                            {
                                total++;
                            }
                            else
                            {
                                c.Label = "*";
                            }
                        }
                        if (total >= selected.Length)
                        {
                            break;
                        }

                    }
                    break;
                }
                case ExpressionType.Graph:
                case ExpressionType.Voronoi:
                {
                    CreateInputsAndOutputs();

                    int edgeCount;

                    // IDs from n upwards go first to unselected edges joining two selected
                    // symbols. They then go to unselected endpoints of any edge that holds an ID,
                    // and those endpoints are copied as "*" wildcard nodes.
                    edgeCount = selected.Length;
                    // add crossing and containment edges
                    for (int i = 0; i < Symbols.Count; i++)
                    {
                        if (Symbols[i].ReplaceID < 0 && Symbols[i].IsEdge() && Symbols[i].Start != null && Symbols[i].Start.ReplaceID >= 0 && Symbols[i].End != null && Symbols[i].End.ReplaceID >= 0)
                        {
                            Symbols[i].ReplaceID = edgeCount;
                            edgeCount++;
                        }
                    }

                    // add nodes crossing into edges as the * symbol
                    for (int i = 0; i < Symbols.Count; i++)
                    {
                        if (Symbols[i].ReplaceID >= 0 && Symbols[i].IsEdge())
                        {
                            if (Symbols[i].Start != null && Symbols[i].Start.ReplaceID < 0)
                            {
                                Symbols[i].Start.ReplaceID = edgeCount;
                                edgeCount++;
                            }
                            if (Symbols[i].End != null && Symbols[i].End.ReplaceID < 0)
                            {
                                Symbols[i].End.ReplaceID = edgeCount;
                                edgeCount++;
                            }
                        }
                    }
                    for (int i = 0; i < Symbols.Count; i++)
                    {
                        if (Symbols[i].ReplaceID >= 0)
                        {
                            Symbol c;

                            c = Symbols[i].Clone(result);
                            if (c.ReplaceID >= selected.Length && !c.IsEdge())
                            {
                                c.Label = "*";
                            }
                        }
                    }
                    break;
                }
                // Tile maps copy the bounding box of the selected cells, filled with "*". Only
                // selected cells are re-parsed from their text. For example, width 4 with
                // selection {5, 7} gives a 3 by 1 box: copy, *, copy.
                case ExpressionType.TileMap:
                {
                    int minX, maxX, minY, maxY;

                    minX = Width;
                    maxX = 0;
                    minY = Height;
                    maxY = 0;

                    for (int i = 0; i < selected.Length; i++)
                    {
                        int x, y;

                        x = (selected[i] % Width);
                        y = (selected[i] / Width);

                        minX = Math.Min(x, minX);
                        minY = Math.Min(y, minY);

                        maxX = Math.Max(x, maxX);
                        maxY = Math.Max(y, maxY);
                    }

                    result.ChangeWidth((maxX - minX) + 1, "*");
                    result.ChangeHeight((maxY - minY) + 1, "*");
                    result.Symbols[0].Label = "*";

                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            int id, listID;

                            id = x + y * Width;
                            // listID is the same cell's row-major position inside the box, whose
                            // width is maxX - minX + 1.
                            listID = (x - minX) + (y - minY) * ((maxX - minX) + 1);
                            if (Symbols[id].ReplaceID >= 0)
                            {
                                result.Symbols[listID].Parse(Symbols[id].ToString());
                            }
                        }
                    }

                    break;
                }
                // Shapes copy only the first selected symbol. Its vertices are moved so their mean
                // lies at the origin, and a single-vertex shape is put at the origin.
                case ExpressionType.Shape:
                {
                    Symbol shape;

                    shape = Symbols[selected[0]].Clone(result);
                    if (shape.VerticeCount() == 1)
                    {
                        shape.Vertices[0] *= 0f;
                    }
                    else if (shape.VerticeCount() > 1)
                    {
                        Vector2 center;

                        center = Vector2.Zero;
                        for (int i = 0; i < shape.VerticeCount(); i++)
                        {
                            center += shape.Vertices[i];
                        }
                        center /= (float)shape.VerticeCount();
                        for (int i = 0; i < shape.VerticeCount(); i++)
                        {
                            shape.Vertices[i] -= center;
                        }
                    }
                    break;
                }
            }

            // The temporary IDs on this expression are dropped, and symbols in the result without
            // an ID get the lowest free ones.
            ClearReplaceIDs();
            result.AutoSetReplaceIDs();
            if (result.Type == ExpressionType.Graph)
            {
                result.ConnectAfterTransform();
            }

            return result;
        }

        public void RenameMembers(List<object> parameters)
        {
            string memberNameOld, memberNameNew;

            memberNameOld = "";
            memberNameNew = "";
            if (parameters.Count != 2 || !Instruction.ParamToString(parameters[0], ref memberNameOld) || !Instruction.ParamToString(parameters[1], ref memberNameNew))
            {
                Context.Errors.Add("Syntax Error: use RenameMembers(string oldID, string newID).");
                return;
            }
            // Symbols without the old member are skipped; the rename is left to each symbol.
            RenameMembers(memberNameOld, memberNameNew);
        }
        internal void RenameMembers(string member, string newName)
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].HasMember(member))
                {
                    Symbols[i].RenameMember(member, newName);
                }
            }
        }
        public void RemoveMembers(List<object> parameters)
        {
            string memberName;

            memberName = "";
            if (parameters.Count != 1 || !Instruction.ParamToString(parameters[0], ref memberName))
            {
                Context.Errors.Add("Syntax Error: use RemoveMembers(string member).");
                return;
            }
            RemoveMembers(memberName);
        }
        /// <summary>
        /// Removes the named member from every symbol that has it; symbols without it are
        /// untouched.
        /// </summary>
        internal void RemoveMembers(string member)
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].HasMember(member))
                {
                    Symbols[i].RemoveMember(member);
                }
            }
        }
        public void RemoveAllMembers()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].Members.Clear();
            }
        }
        /// <summary>
        /// Stores each symbol's current list position, so the values go stale after later inserts
        /// or removals.
        /// </summary>
        public void AddIndexMembers()
        {
            for (int i = 0; i < Symbols.Count; i++)
            {
                Symbols[i].SetMember("index", i);
            }
        }
        #region folding    
        
        /// <summary>
        /// Maps this graph onto a graph or Voronoi target through a one-rule grammar. The rule
        /// pairs a copy of this graph with a same-shaped graph that uses generic labels taken from
        /// the target. It is applied once with FindOnlyOneOption set, and the result is reported to
        /// the target's context.
        /// </summary>
        internal bool FoldInto(Expression target)
        {
            if (Type != ExpressionType.Graph || (target.Type != ExpressionType.Graph && target.Type != ExpressionType.Voronoi))
            {
                return false;
            }
            string startLabel, edgeLabel1, nodeLabel1;

            startLabel = "";
            edgeLabel1 = "edge";
            nodeLabel1 = "node";
            // Picks labels from the target: a node labelled "start" in any letter case, the first
            // edge label, and the first other node label. The defaults are "", "edge" and "node".
            for (int i = 0; i < target.Symbols.Count; i++)
            {
                if (!target.Symbols[i].IsEdge() && target.Symbols[i].Label.ToLower() == "start")
                {
                    startLabel = target.Symbols[i].Label;
                    break;
                }
            }
            for (int i = 0; i < target.Symbols.Count; i++)
            {
                if (target.Symbols[i].IsEdge())
                {
                    edgeLabel1 = target.Symbols[i].Label;
                    break;
                }
            }
            for (int i = 0; i < target.Symbols.Count; i++)
            {
                if (!target.Symbols[i].IsEdge() && target.Symbols[i].Label != startLabel)
                {
                    nodeLabel1 = target.Symbols[i].Label;
                    break;
                }
            }
            Grammar g;

            g = new Grammar(ExpressionType.Graph, target.Context);
            g.FindOnlyOneOption = true;

            Expression left;

            left = Clone(target.Context);
            left.AutoSetReplaceIDs();

            Expression right;

            right = new Expression(target.Context, ExpressionType.Graph);
            // The generic graph has one symbol per symbol of the copy, in the same order and with
            // the same replace IDs. Only the first node gets the start label, which is then
            // cleared.
            for (int i = 0; i < left.Symbols.Count; i++)
            {
                if (left.Symbols[i].IsEdge())
                {
                    Symbol edge;

                    edge = new Symbol(right, edgeLabel1, false);
                    edge.ReplaceID = left.Symbols[i].ReplaceID;
                }
                else
                {
                    Symbol node;

                    node = new Symbol(right, nodeLabel1, false);
                    if (startLabel != "")
                    {
                        node.Label = startLabel;
                        startLabel = "";
                    }
                    node.ReplaceID = left.Symbols[i].ReplaceID;
                }
            }

            // connect right (without coords or labels)
            for (int i = 0; i < left.Symbols.Count; i++)
            {
                if (left.Symbols[i].IsEdge())
                {
                    Symbol edge;

                    // Because both lists line up, the copy's Start.Index and End.Index select the
                    // matching generic nodes. Voronoi targets get bidirectional edges.
                    edge = right.Symbols[i];
                    edge.Start = right.Symbols[left.Symbols[i].Start.Index];
                    edge.End = right.Symbols[left.Symbols[i].End.Index];
                    if (target.Type == ExpressionType.Voronoi)
                    {
                        edge.Type = SymbolType.BidirectionalEdge;
                    }
                }
            }


            Rule rule;

            rule = new Rule(g, "daRule", right, new Expression[] { left });
            List<Rule> allRules;

            allRules = new List<Rule>();

            allRules.Add(rule);

            bool found;
            found = g.ApplyARule(allRules, target);

            if (found)
            {
                target.Context.Results.Add("Folded graph over graph.");
            }
            else
            {
                target.Context.Errors.Add("Failed to fold graph over graph.");
            }

            return found;
        }

        #endregion folding

        /// <summary>
        /// Counts the symbols that match a pattern parsed from the argument, using the same
        /// comparison as DeleteSymbols.
        /// </summary>
        internal int CountSymbols(string find)
        {
            int found;
            Symbol findSymbol;

            found = 0;
            findSymbol = new Symbol(null, find, true);
            for (int i = 0; i < Symbols.Count; i++)
            {
                if (Symbols[i].CompareTo(findSymbol, false))
                {
                    found++;
                }
            }
            return found;
        }
        /// <summary>
        /// Tile maps only. Gives each cell fresh Outputs holding its up to four grid neighbours in
        /// the order left, right, up, down. For example, with width 3 and height 3, cell 4 links to
        /// 3, 5, 1 and 7.
        /// </summary>
        internal void ConnectTiles()
        {
            if (Type != ExpressionType.TileMap)
            {
                return;
            }
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int id;

                    id = x + y * Width;
                    Symbols[id].Outputs = new List<Symbol>();
                    if (x > 0)
                    {
                        Symbols[id].Outputs.Add(Symbols[id - 1]);
                    }
                    if (x < (Width - 1))
                    {
                        Symbols[id].Outputs.Add(Symbols[id + 1]);
                    }
                    if (y > 0)
                    {
                        Symbols[id].Outputs.Add(Symbols[id - Width]);
                    }
                    if (y < (Height - 1))
                    {
                        Symbols[id].Outputs.Add(Symbols[id + Width]);
                    }
                }
            }
        }
	}
}
