/*
 * Draws a grid expression as a board of sprite tiles and turns mouse input into edits on that
 * grid. Each grid symbol gets an AlphabetReference into a table built from the alphabet: a
 * positive index for a plain label, a negative one for a "!"-prefixed label, and 0 for no match.
 * Render walks the cells and draws each symbol's Container chain beneath it. MouseDown and
 * MouseMove map a position relative to the renderer's centre to a cell, then select or drag tiles,
 * or paint and stack alphabet symbols and update the connection bits of neighbours. The selected
 * flags, SelectedCount and lastSelectedIndex are shared selection state that the input handlers,
 * ClearSelected and GetSelectedIndexList keep in step.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Shapes;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Phantom;
using PhantomGrammar.Editors;
using PhantomGrammar.GrammarCore;
using Phantom.Utils;

namespace PhantomGrammar.Renderers
{
    /// <summary>
    /// An entity centred on Position that draws the whole grid in pass 0 and holds the selection
    /// and drag state used by the mouse handlers.
    /// </summary>
    public class TileMapRenderer : Entity
    {
        /// <summary>
        /// Cells are stored row-major: a cell's index is x + y * grid.Width.
        /// </summary>
        Expression grid;        
        /// <summary>
        /// May be null; then only the blank table entry exists and painting or stacking is skipped.
        /// </summary>
        Expression alphabet;
        /// <summary>
        /// Slot 0 is a blank entry and slot i + 1 describes alphabet.Symbols[i]; a symbol's
        /// AlphabetReference indexes this table by absolute value.
        /// </summary>
        AlphabetInfo[] alphabetInfo;
        /// <summary>
        /// The cell handled by the previous mouse event; MouseMove returns early while the pointer
        /// stays in it, so a held button acts once per cell entered.
        /// </summary>
        int lastIndex = -1;
        /// <summary>
        /// Only meaningful while SelectedCount &gt; 0; ClearSelected uses it when exactly one cell
        /// is selected.
        /// </summary>
        int lastSelectedIndex = -1;
        public float TileSize;
        /// <summary>
        /// Factor from sprite pixels to tile pixels; for example, 32-pixel tiles from 64-pixel
        /// frames give 0.5.
        /// </summary>
        float scale;
        /// <summary>
        /// One shared 64x64-framed sheet for all instances; frame 0 is the backing drawn for
        /// highlights, and shape frames are offset by one.
        /// </summary>
        internal static Sprite BasicTiles = new Sprite(PhantomGame.XnaGame.Content.Load<Texture2D>("ludoscope_basic_tiles"), 64, 64);
        Vector2 bounds;
        /// <summary>
        /// One flag per cell, sized to the grid's symbol count at construction; a value above zero
        /// means selected.
        /// </summary>
        int[] selected;
        /// <summary>
        /// Incremented once per selection event, not per distinct cell, so it can exceed the number
        /// of flagged cells; GetSelectedIndexList recounts it from the flags.
        /// </summary>
        public int SelectedCount;
        /// <summary>
        /// The cell outlined in black, set through a SetStartTile message; -1 matches no cell.
        /// </summary>
        int startTile = -1;
        /// <summary>
        /// The cell currently holding the dragged symbol, or -1 when no drag is active.
        /// </summary>
        int dragTile = -1;
        /// <summary>
        /// The cell where the current drag began; MouseMove swaps through it.
        /// </summary>
        int startingDragTile = -1;
        /// <summary>
        /// Supplies the font used for labels and badges.
        /// </summary>
        ExpressionView view;
        /// <summary>
        /// Display data for one alphabet entry: sprite frame, fill colour, text colour and label.
        /// </summary>
        struct AlphabetInfo
        {
            public int Frame;
            public Color Fill;
            public Color Text;
            public string Label;
            public AlphabetInfo(int frame, Color fill, Color text, string label)
            {
                Frame = frame;
                Fill = fill;
                Text = text;
                Label = label;
            }
        }
        /// <summary>
        /// The selected array must exist before ClearSelected runs, and bounds must be set before
        /// DetermineSize fits the tiles.
        /// </summary>
        public TileMapRenderer(Vector2 position, ExpressionView view, Expression grid, Expression alphabet, Vector2 bounds) 
            : base(position)
        {
            this.view = view;
            this.grid = grid;
            this.alphabet = alphabet;
            this.bounds = bounds;            
            selected = new int[grid.Symbols.Count];
            SetAlphabetReferences();
            ClearSelected();
            DetermineSize();
            ConstructAlphabetInfo(alphabet);
        }

        /// <summary>
        /// Builds the table from the alphabet's "shape", "color", "fill" and "abbreviation"
        /// members, taking the symbol's Label when no abbreviation is given; "color" becomes the
        /// text colour.
        /// </summary>
        private void ConstructAlphabetInfo(Expression alphabet)
        {
            if (alphabet == null)
            {
                alphabetInfo = new AlphabetInfo[1];
                alphabetInfo[0] = new AlphabetInfo(0, Color.White, Color.Black, "");
                return;
            }

            alphabetInfo = new AlphabetInfo[1 + alphabet.Symbols.Count];
            alphabetInfo[0] = new AlphabetInfo(0, Color.White, Color.Black, "");

            for (int i = 0; i < alphabet.Symbols.Count; i++)
            {
                int frame = alphabet.Symbols[i].GetMemberValue<int>("shape", 0);
                Color color = alphabet.Symbols[i].GetMemberValue<Color>("color", Color.Black);
                Color fill = alphabet.Symbols[i].GetMemberValue<Color>("fill", Color.White);
                string label = alphabet.Symbols[i].GetMemberValue<string>("abbreviation", null);
                if (label == null)
                {
                    label = alphabet.Symbols[i].Label;
                }
                alphabetInfo[i + 1] = new AlphabetInfo(frame, fill, color, label);
            }
        }

        private void DetermineSize()
        {
            // The tile fits inside the bounds less a 10-pixel margin but never exceeds the sprite
            // width. For example, bounds 650x330 with a 10x5 grid give min(64, 640/10, 320/5) =
            // 64, while bounds 330x330 give 32.
            TileSize = Math.Min(BasicTiles.Width, Math.Min((bounds.X-10) / grid.Width, (bounds.Y-10) / grid.Height));
            scale = TileSize * BasicTiles.InverseWidth;
        }

        /// <summary>
        /// Draws only in pass 0, after the base render.
        /// </summary>
        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == 0)
            {
                for (int y = 0; y < grid.Height; y++)
                {
                    for (int x = 0; x < grid.Width; x++)
                    {
                        Vector2 pos = Position;
                        // Cells are centred on Position; with grid.Width 4 and TileSize 32, column
                        // 0 lands at (0 - 2 + 0.5) * 32 = -48 and column 3 at +48.
                        pos.X += (x + grid.Width*-0.5f + 0.5f) * TileSize;
                        pos.Y += (y + grid.Height*-0.5f+0.5f) * TileSize;
                        
                        int index = x + y * grid.Width;
                        // The bound check guards against a grid that has grown past the size of
                        // selected at construction.
                        if (index < selected.Length && selected[index] > 0)
                        {
                            // Drawn first and 10% larger, so it shows as a yellow rim around the
                            // tile drawn over it.
                            BasicTiles.RenderFrame(info, 0, pos, 0, scale*1.1f, Color.Yellow);
                        }
                        if (index == startTile)
                        {
                            BasicTiles.RenderFrame(info, 0, pos, 0, scale * 1.2f, Color.Black);
                        }

                        RenderTile(info, grid.Symbols[index], pos,0);
                    }
                }
            }
        }

        /// <summary>
        /// Recurses into Container first, so deeper stacked symbols are drawn underneath and the
        /// top symbol last. It returns the deepest level reached: for a tile whose container also
        /// has a container, the call at depth 0 gets contDepth 2.
        /// </summary>
        private int RenderTile(RenderInfo info, Symbol tile, Vector2 pos, int depth)
        {
            int contDepth = 0;
            if (tile.Container != null)
            {
                contDepth = RenderTile(info, tile.Container, pos, depth + 1); 
            }
            string label = "";
            Color fill = Color.White;
            Color text = Color.Black;

            int alphaRef = tile.AlphabetReference;
            // to prevent drawing missing alphabet elements.
            if (Math.Abs(alphaRef) >= alphabetInfo.Length)
            {
                // The rebuild refreshes the table and the references, but the check below still
                // uses the alphaRef value read before it.
                ConstructAlphabetInfo(alphabet);
                SetAlphabetReferences();
            }
            AlphabetInfo entry = alphabetInfo[0];
            if (Math.Abs(alphaRef) < alphabetInfo.Length)
            {
                if (alphaRef >= 0)
                {
                    entry = alphabetInfo[alphaRef];
                    label = entry.Label;
                    fill = entry.Fill;
                    text = entry.Text;
                }
                else
                {
                    // A negative reference means the "!" form: the label gets a "!" prefix and the
                    // fill and text colours are swapped.
                    entry = alphabetInfo[-alphaRef];
                    label = "!" + entry.Label;
                    text = entry.Fill;
                    fill = entry.Text;
                }
            }
            int frame = entry.Frame;
            int connections = 0;
            // A shape member on the tile itself overrides the shape from its alphabet entry.
            if (tile.HasMember("shape"))
            {
                frame = tile.GetMemberValue<int>("shape", 0);
            }
            if (tile.HasMember("connections"))
            {
                connections = tile.GetMemberValue<int>("connections", 0);
            }
            if (connections == 0)
            {
                // Shape n uses frame n + 1.
                BasicTiles.RenderFrame(info, frame + 1, pos, 0, scale, fill);
            }
            else
            {
                // Bits 0 to 3 mean right, down, left and up, as CheckConnections sets them; frame
                // 24 + i is drawn for each set bit, so connections 5 draws frames 24 and 26 over
                // frame 3.
                BasicTiles.RenderFrame(info, 3, pos, 0, scale, fill);
                for (int i = 0; i < 4; i++)
                {
                    if ((connections & (1 << i)) > 0)
                    {
                        BasicTiles.RenderFrame(info, 24 + i, pos, 0, scale, fill);
                    }
                }
            }
            // Labels and badges are drawn only for the top symbol, not for stacked containers
            // beneath it.
            if (depth == 0 && label != "")
            {
                Vector2 size = view.Font.MeasureString(label);
                info.Batch.DrawString(view.Font, label, pos-size*0.5f, text);
            }
            if (depth == 0 && tile.Container != null)
            {
                // The stack badge sits 0.375 of the scaled sprite width up and left of the centre,
                // in a colour that contrasts with the fill. The depth number is drawn only when
                // scale is exactly 1.
                Vector2 cpos = pos + new Vector2(-scale * 0.375f * BasicTiles.Width, -scale * 0.375f * BasicTiles.Width);
                BasicTiles.RenderFrame(info, 15, cpos, 0, scale * 0.25f, fill == Color.Black ? Color.White : Color.Black);
                if (scale == 1)
                {
                    cpos.X -= scale * 0.05f * BasicTiles.Width;
                    cpos.Y -= scale * 0.05f * BasicTiles.Width;
                    string s = contDepth.ToString();
                    Vector2 size = view.Font.MeasureString(s);
                    info.Batch.DrawString(view.Font, s, cpos, fill == Color.Black ? Color.Black : Color.White, 0, size * 0.5f, 0.75f, SpriteEffects.None, 0);
                }
            }
            if (depth == 0 && tile.Members.Count > 0)
            {
                // The top-right badge marks a tile with any members, including the connections and
                // index members set by the editors below.
                Vector2 cpos = pos + new Vector2(+scale * 0.375f * BasicTiles.Width, -scale * 0.375f * BasicTiles.Width);
                BasicTiles.RenderFrame(info, 12, cpos, 0, scale * 0.25f, fill == Color.Black ? Color.White : Color.Black);
                if (scale == 1)
                {
                    cpos.X += scale * 0.05f * BasicTiles.Width;
                    cpos.Y -= scale * 0.05f * BasicTiles.Width;
                    string s = "!";
                    Vector2 size = view.Font.MeasureString(s);
                    info.Batch.DrawString(view.Font, s, cpos, fill == Color.Black ? Color.Black : Color.White, 0, size * 0.5f, 0.75f, SpriteEffects.None, 0);
                }
            }

            return Math.Max(depth, contDepth);
        }

        /// <summary>
        /// SetStartTile carries an int cell index; SetDimensions carries a Rectangle whose centre
        /// becomes Position and whose size becomes the new bounds for refitting the tiles. The base
        /// handler runs in both cases.
        /// </summary>
        public override void HandleMessage(Message message)
        {
            switch (message.Type)
            {
                case MsgType.SetStartTile:
                    startTile = (int)message.Data;
                    message.Handle();
                    break;
                case MsgType.SetDimensions:
                    Rectangle rect = (Rectangle)message.Data;
                    bounds.X = rect.Width;
                    bounds.Y = rect.Height;
                    Position.X = rect.X + rect.Width / 2.0f;
                    Position.Y = rect.Y + rect.Height / 2.0f;
                    DetermineSize();
                    message.Handle();
                    break;
            }
            base.HandleMessage(message);
        }

        /// <summary>
        /// Takes a position relative to the grid centre and clamps it to the nearest edge cell. For
        /// example, with width 4 and TileSize 32, X = -70 gives floor((-70 + 64) / 32) = -1, which
        /// clamps to column 0.
        /// </summary>
        private int tileIndex(Vector2 relativePosition)
        {
            
            int x = (int)Math.Floor((relativePosition.X + grid.Width * TileSize*0.5f) / TileSize);
            x = Math.Min(grid.Width - 1, Math.Max(0, x));
            int y = (int)Math.Floor((relativePosition.Y + grid.Height * TileSize * 0.5f) / TileSize);
            y = Math.Min(grid.Height - 1, Math.Max(0, y));
            return x + y * grid.Width;
        }

        /// <summary>
        /// With a single selection only lastSelectedIndex is reset; otherwise every flag is
        /// cleared.
        /// </summary>
        private void ClearSelected()
        {
            if (SelectedCount == 1)
            {
                selected[lastSelectedIndex] = 0;
            }
            else if (SelectedCount > 0)
            {
                for (int i = 0; i < selected.Length; i++)
                {
                    selected[i] = 0;
                }
            }
            SelectedCount = 0;
        }

        /// <summary>
        /// Does nothing when alphabet is null, so existing references stay unchanged.
        /// </summary>
        private void SetAlphabetReferences()
        {
            // find the index for each symbol...
            if (alphabet != null)
            {
                for (int i = 0; i < grid.Symbols.Count; i++)
                {
                    SetAlphabetReference(alphabet, grid.Symbols[i]);
                }
            }
        }

        /// <summary>
        /// The first alphabet entry that matches wins, with the exact label tested before the "!"
        /// form for each entry. For example, "!door" matching entry 2 gives -3, and no match gives
        /// 0. The same is applied down the Container chain.
        /// </summary>
        private void SetAlphabetReference(Expression alphabet, Symbol symbol)
        {
            int alphabetIndex = 0;
            for (int j = 0; j < alphabet.Symbols.Count; j++)
            {
                if (symbol.Label == alphabet.Symbols[j].Label)
                {
                    alphabetIndex = j + 1;
                    break;
                }
                if (symbol.Label[0] == '!' && symbol.Label.Substring(1) == alphabet.Symbols[j].Label)
                {
                    alphabetIndex = -j - 1;
                    break;
                }
            }
            symbol.AlphabetReference = alphabetIndex;
            if (symbol.Container != null)
            {
                SetAlphabetReference(alphabet, symbol.Container); 
            }
        }

        /// <summary>
        /// A negative alphabetIndex means select mode: a click without shift replaces the
        /// selection, and control without shift also starts a drag. Otherwise the chosen symbol is
        /// painted, or stacked when shift is held.
        /// </summary>
        internal void MouseDown(Vector2 mousePosition, bool shift, bool control, int alphabetIndex)
        {
            int index = tileIndex(mousePosition);
            if (alphabetIndex < 0)
            {
                if (!shift)
                {
                    ClearSelected();
                }
                selected[index] = 1;
                SelectedCount++;
                lastSelectedIndex = index;

                if (!shift && control)
                {
                    dragTile = index;
                    startingDragTile = dragTile;
                }
                else
                {
                    dragTile = -1;
                }
            }
            else if (alphabet != null)
            {
                // Any selection is dropped before an edit.
                if (SelectedCount > 0)
                {
                    ClearSelected();
                }
                if (shift)
                {
                    StackTile(control, alphabetIndex, index);
                }
                else
                {
                    SetTile(control, alphabetIndex, index);
                }
            }

            lastIndex = index;
        }

        /// <summary>
        /// An index beyond the alphabet is ignored. With control held the cell gets the "!" form
        /// and a negative reference.
        /// </summary>
        private void SetTile(bool control, int alphabetIndex, int index)
        {
            if (alphabetIndex >= alphabet.Symbols.Count)
            {
                return;
            }
            string label = alphabet.Symbols[alphabetIndex].Label;
            
            if (control)
            {
                label = "!" + label;
                grid.Symbols[index].AlphabetReference = -1 - alphabetIndex;
            }
            else
            {
                grid.Symbols[index].AlphabetReference = 1 + alphabetIndex;
            }
            grid.Symbols[index].Label = label;

            // handle index members:
            Symbol.Member indexEngineMember = alphabet.Symbols[alphabetIndex].Members.Find((member) => { return member.ID.Equals("index"); });
            // The alphabet entry's index member decides the cell's index member: "none" removes
            // it, "auto" adds the cell position only if none exists, and any other value replaces
            // it with that value.
            if (indexEngineMember != null)
            {
                if (indexEngineMember.Value.ToString().Equals("none"))
                {
                    Symbol.Member m = grid.Symbols[index].Members.Find((member) => { return member.ID.Equals("index"); });
                    if (m != null)
                    {
                        grid.Symbols[index].Members.Remove(m);
                    }
                }
                else if (indexEngineMember.Value.ToString().Equals("auto"))
                {
                    Symbol.Member m = grid.Symbols[index].Members.Find((member) => { return member.ID.Equals("index"); });
                    if (m == null)
                    {
                        grid.Symbols[index].Members.Add(new Symbol.Member("index",PCNOperator.Set,index));
                    }                    
                }
                else
                {
                    Symbol.Member m = grid.Symbols[index].Members.Find((member) => { return member.ID.Equals("index"); });
                    if (m != null)
                    {
                        grid.Symbols[index].Members.Remove(m);                        
                    }
                    grid.Symbols[index].Members.Add(new Symbol.Member("index", PCNOperator.Set, indexEngineMember.Value));
                }
            }            
            
            // Painting "undefined" over a stacked cell pops one level by turning the cell back
            // into its container.
            if (grid.Symbols[index].Label == "undefined" && grid.Symbols[index].Container != null)            
            {
                // undefined indicates deletion, but only if there is an expansion (the '(' notation):
                grid.Symbols[index].TransformInto(grid.Symbols[index].Container, true);
                grid.Symbols[index].Container = grid.Symbols[index].Container.Container;

                // need to set alphabet references accordingly:
                SetAlphabetReferences();
            }

            // handle connections (also those of the tile painted over):
            CheckConnections(index, alphabetIndex);
        }

        // Links the tile to its neighbours of the same symbol if its alphabet entry connects, and unlinks it from all others
        private void CheckConnections(int index, int alphabetIndex)
        {
            // Returns early when neither the painted entry nor the cell has a connections member,
            // so plain tiles never gain one.
            bool connects = alphabet.Symbols[alphabetIndex].HasMember("connections");
            if (!connects && !grid.Symbols[index].HasMember("connections"))
                return;

            int x = index % grid.Width;
            int y = index / grid.Width;

            int connections = 0;
            // Each side is tested only inside the grid, so cells at the row ends do not wrap to
            // the next row. The neighbour gets the opposite bit: the right neighbour gains bit
            // value 4 (its left) while this cell gains 1.
            if (x < grid.Width - 1 && ConnectNeighbour(index, index + 1, 4, connects))
                connections |= 1;
            if (y < grid.Height - 1 && ConnectNeighbour(index, index + grid.Width, 8, connects))
                connections |= 2;
            if (x > 0 && ConnectNeighbour(index, index - 1, 1, connects))
                connections |= 4;
            if (y > 0 && ConnectNeighbour(index, index - grid.Width, 2, connects))
                connections |= 8;
            grid.Symbols[index].SetMember("connections", connections);
        }

        // Sets the neighbour's bit towards the tile if the tile connects and both show the same symbol (then true);
        // otherwise clears that bit where the neighbour keeps connections
        private bool ConnectNeighbour(int index, int neighbour, int bit, bool connects)
        {
            Symbol tile = grid.Symbols[neighbour];
            // Labels are compared with any "!" prefix, so "a" and "!a" do not connect.
            if (connects && grid.Symbols[index].Label == tile.Label)
            {
                tile.SetMember("connections", tile.GetMemberValue<int>("connections", 0) | bit);
                return true;
            }
            if (tile.HasMember("connections"))
            {
                tile.SetMember("connections", tile.GetMemberValue<int>("connections", 0) & ~bit);
            }
            return false;
        }

        /// <summary>
        /// Pushes a copy of the current symbol into Container and turns the cell into the new
        /// symbol, keeping the copy's Index. Painting "undefined" instead pops the top level when
        /// one exists. References are then recomputed for the whole grid.
        /// </summary>
        private void StackTile(bool control, int alphabetIndex, int index)
        {
            if (alphabetIndex >= alphabet.Symbols.Count)
            {
                return;
            }
            string label = alphabet.Symbols[alphabetIndex].Label;
            int alphaIndex;
            if (control)
            {
                label = "!" + label;
                alphaIndex = -1 - alphabetIndex;                
            }
            else
            {
                alphaIndex = 1 + alphabetIndex;                
            }
            // now move current item into height+1:
            Symbol symbol = new Symbol(grid.Context.ExpressionStub, label,false);
            symbol.AlphabetReference = alphaIndex;

            if (symbol.Label == "undefined")
            {
                if (grid.Symbols[index].Container != null)
                {
                    // deleting the top element
                    grid.Symbols[index].TransformInto(grid.Symbols[index].Container, true);
                    grid.Symbols[index].Container = grid.Symbols[index].Container.Container;
                }
            }
            else
            {
                grid.Symbols[index].Container = grid.Symbols[index].Clone(null);
                grid.Symbols[index].Container.Index = grid.Symbols[index].Index;
                grid.Symbols[index].TransformInto(symbol, false);
            }

            SetAlphabetReferences();

            CheckConnections(index, alphabetIndex);
        }

        /// <summary>
        /// While dragging, only one other symbol is displaced at a time. For example, when dragging
        /// from cell 5 to 6, cells 5 and 6 swap. Moving on to 7 first swaps 5 and 6 back, then
        /// swaps 7 with 5, so the dragged symbol sits in 7 and cell 7's symbol waits in 5.
        /// </summary>
        internal void MouseMove(Vector2 mousePosition, bool shift, bool control, bool button, int alphabetIndex)
        {
            
            int index = tileIndex(mousePosition);
            if (index == lastIndex) return;            
            if (alphabetIndex < 0 && button)
            {
                if (dragTile >= 0)
                {
                    if (index != dragTile)
                    {
                        Symbol t;

                        if (dragTile != startingDragTile)
                        {
                            t = grid.Symbols[startingDragTile];
                            grid.Symbols[startingDragTile] = grid.Symbols[dragTile];
                            grid.Symbols[dragTile] = t;

                            // SetIndex keeps each moved symbol's stored index equal to its new
                            // cell.
                            grid.Symbols[startingDragTile].SetIndex(startingDragTile);
                            grid.Symbols[dragTile].SetIndex(dragTile);
                        }
                        t = grid.Symbols[index];
                        grid.Symbols[index] = grid.Symbols[startingDragTile];                        
                        grid.Symbols[startingDragTile] = t;
                        
                        dragTile = index;
                        grid.Symbols[index].SetIndex(index);
                        grid.Symbols[startingDragTile].SetIndex(startingDragTile);
                    }
                }
                else
                {
                    // Outside a drag, a held button selects every cell passed over with shift
                    // held, or only the current cell without it.
                    if (!shift)
                    {
                        ClearSelected();
                    }
                    selected[index] = 1;
                    SelectedCount++;
                    lastSelectedIndex = index;
                }
            }
            else if (alphabet != null)
            {
                // Painting and stacking during a move need the button held.
                if (button)
                {
                    if (shift)
                    {
                        StackTile(control, alphabetIndex, index);
                    }
                    else
                    {
                        SetTile(control, alphabetIndex, index);
                    }
                }                
            }            
            lastIndex = index;            
        }

        /// <summary>
        /// Returns -1 when nothing is selected.
        /// </summary>
        internal int GetLastSelectedIndex()
        {
            if (SelectedCount > 0)
            {
                return lastSelectedIndex;
            }
            return -1;
        }

        /// <summary>
        /// Returns null when nothing is selected.
        /// </summary>
        internal Symbol GetLastSelectedSymbol()
        {
            if (SelectedCount > 0)
            {
                return grid.Symbols[lastSelectedIndex];
            }
            return null;
        }

        /// <summary>
        /// Reparses each selected cell from the given text, then recomputes every reference, since
        /// labels may have changed.
        /// </summary>
        internal void TransformSelected(string value)
        {
            for (int i = 0; i < grid.Symbols.Count; i++)
            {
                if (selected[i] > 0)
                {
                    grid.Symbols[i].Parse(value);
                }
            }
            SetAlphabetReferences();
        }

        /// <summary>
        /// Uses two passes over the flags: the first counts them and resets SelectedCount, the
        /// second fills the indices in ascending order.
        /// </summary>
        internal int[] GetSelectedIndexList()
        {
            int selectedCount = 0;
            for (int i = 0; i < selected.Length; i++)
            {
                if (selected[i] > 0)
                {
                    selectedCount++;
                }
            }
            SelectedCount = selectedCount;
            int[] indexList = new int[SelectedCount];
            selectedCount = 0;
            for (int i = 0; i < selected.Length; i++)
            {
                if (selected[i] > 0)
                {
                    indexList[selectedCount] = i;
                    selectedCount++;
                }
            }
            return indexList;
        }

        /// <summary>
        /// Uses the same mapping as tileIndex, but returns null for a point outside the grid
        /// instead of clamping it to an edge cell.
        /// </summary>
        internal Symbol GetSymbolAt(Vector2 relativePosition)
        {
            int x = (int)Math.Floor((relativePosition.X + grid.Width * TileSize * 0.5f) / TileSize);            
            int y = (int)Math.Floor((relativePosition.Y + grid.Height * TileSize * 0.5f) / TileSize);
            if (x < 0 || x >= grid.Width || y < 0 || y >= grid.Height)
            {
                return null;
            }
            return grid.Symbols[x + y * grid.Width];
        }        
    }
}
