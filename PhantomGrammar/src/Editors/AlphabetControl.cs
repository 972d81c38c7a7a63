/*
 * Builds a palette of tool cells for the current expression: a select-tool cell comes first,
 * followed by one cell for each symbol in the expression, filled left to right and wrapped into
 * rows inside Bounds. Cell size depends on the expression type. SetBounds rebuilds the palette and
 * shrinks the control's height to fit the rows. The Tool field holds the active tool entity:
 * SymbolSelector sets it on MouseDown and clears it on Deselect. SelectSelectTool and MouseDown
 * put the select tool back when Tool is empty.
 */
using System;
using Phantom.Core;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PhantomGrammar.Renderers;
using PhantomGrammar.GrammarCore;
using Phantom.Shapes;

using ExpType = PhantomGrammar.GrammarCore.ExpressionType;      // Constantly writing out the expression type is awful

namespace PhantomGrammar.Editors
{
    public class AlphabetControl : ExpressionView
    {
        public SymbolEntity SelectTool = null;                  // Tool used to select shapes in the editor
        /// <summary>
        /// Starts as an entity with no symbol, and AddAlphabet replaces it with SelectTool; a null
        /// value means no tool is chosen, which MouseDown handles.
        /// </summary>
        public SymbolEntity Tool = new SymbolEntity(null, new Vector2(0, 0));
        #region Constructor

        public AlphabetControl(SpriteFont font, Rectangle bounds, string name) : 
            base(font, bounds, name)
        {
        }

        #endregion

        #region Laying out the nodes in the alphabet

        /// <summary>
        /// The alphabet does no string layout of its own; string symbols are placed in the grid by
        /// AddAlphabet like every other type.
        /// </summary>
        public override void DoStringLayout()
        {
        }

        protected override void SetExpression(Expression value)
        {
            expression = value;

            // Notify the parent that the expression switches
            Parent.HandleMessage(1023, null);

            DoLayout(1, 0);
        }

        /// <summary>
        /// Rebuilds all cells from scratch and returns the pixel height the rows take, or 0 when
        /// there is no expression.
        /// </summary>
        protected int AddAlphabet()
        {
            // Remove previous nodes and edges
            RemoveAlphabet();

            if (expression == null)
            {
                return 0;
            }

            // With a spacing of 0, cells touch each other and the bounds' edges; the same value
            // also serves as the outer margin.
            int symbolSpacing = 0;

            int x = symbolSpacing + Bounds.Left;
            int y = symbolSpacing + Bounds.Top;

            int symbolWidth = 0;
            int symbolHeight = 0;
            // Expression types not listed here keep a size of 0, so every cell stays at the
            // top-left corner and the returned height is 0.
            switch (expression.Type)
            {
                case ExpType.TileMap:
                    symbolWidth = 30;
                    symbolHeight = 30;
                    break;
                case ExpType.Graph:
                    symbolWidth = 50;
                    symbolHeight = 50;
                    break;
                case ExpType.String:
                    symbolWidth = StringNodeWidth;
                    symbolHeight = StringNodeHeight;
                    break;
                case ExpType.Shape:
                    symbolWidth = 40;
                    symbolHeight = 40;
                    break;
            }

            #region Add the select tool

            // Create the select tool entity
            SelectTool = new SymbolEntity(null, new Vector2(x + symbolWidth * 0.5f, y + symbolHeight * 0.5f));
            // Unlike symbol cells, the select tool is always given a collision box, and its
            // selector is created as selected and drawn as a pointer cursor.
            SelectTool.AddComponent(new OABB(new Vector2(symbolWidth * 0.5f, symbolHeight * 0.5f)));
            SelectTool.AddComponent(new SymbolSelector(new Vector2(symbolWidth * 0.5f, symbolHeight * 0.5f), true, true, this));

            // Add it to the layer
            AddComponent(SelectTool);

            // Each rebuild makes the select tool the active tool again.
            Tool = SelectTool;

            // By default select the selector tool
            Selected.Add(SelectTool);

            #endregion
            
            #region Add all the other tools

            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                x += symbolWidth + symbolSpacing;
                // Wraps once a cell would pass the right edge; for example, with Left 0, Right 200
                // and 40-pixel cells, x runs 0 (select tool), 40, 80, 120, 160, and the next step
                // to 200 exceeds 160, so it moves to x 0 on the next row.
                if (x > Bounds.Right - symbolSpacing-symbolWidth)
                {
                    x = symbolSpacing + Bounds.Left;
                    y += symbolHeight + symbolSpacing;
                }

                switch (expression.Type)
                {
                    // Shape symbols in the expression have their own vertices overwritten with
                    // absolute positions inside the cell; for a 40-pixel line segment in the cell
                    // at (40, 0), they become (44, 16) and (76, 16).
                    case ExpType.Shape:
                        if (expression.Symbols[i].Type == SymbolType.Point)
                        {
                            expression.Symbols[i].Vertices[0].X = x + symbolWidth * 0.5f;
                            expression.Symbols[i].Vertices[0].Y = y + symbolHeight * 0.5f;
                        }
                        if (expression.Symbols[i].Type == SymbolType.LineSegment)
                        {
                            expression.Symbols[i].Vertices[0].X = x + symbolWidth * 0.1f;
                            expression.Symbols[i].Vertices[0].Y = y + symbolHeight * 0.4f;
                            expression.Symbols[i].Vertices[1].X = x + symbolWidth * 0.9f;
                            expression.Symbols[i].Vertices[1].Y = y + symbolHeight * 0.4f;
                        }
                        if (expression.Symbols[i].Type == SymbolType.Triangle)
                        {
                            expression.Symbols[i].Vertices[0].X = x + symbolWidth * 0.1f;
                            expression.Symbols[i].Vertices[0].Y = y + symbolHeight * 0.4f;
                            expression.Symbols[i].Vertices[1].X = x + symbolWidth * 0.8f;
                            expression.Symbols[i].Vertices[1].Y = y + symbolHeight * 0.2f;
                            expression.Symbols[i].Vertices[2].X = x + symbolWidth * 0.5f;
                            expression.Symbols[i].Vertices[2].Y = y + symbolHeight * 0.9f;
                        }
                        if (expression.Symbols[i].Type == SymbolType.Quad)
                        {
                            expression.Symbols[i].Vertices[0].X = x + symbolWidth * 0.1f;
                            expression.Symbols[i].Vertices[0].Y = y + symbolHeight * 0.1f;
                            expression.Symbols[i].Vertices[1].X = x + symbolWidth * 0.9f;
                            expression.Symbols[i].Vertices[1].Y = y + symbolHeight * 0.1f;
                            expression.Symbols[i].Vertices[2].X = x + symbolWidth * 0.9f;
                            expression.Symbols[i].Vertices[2].Y = y + symbolHeight * 0.9f;
                            expression.Symbols[i].Vertices[3].X = x + symbolWidth * 0.1f;
                            expression.Symbols[i].Vertices[3].Y = y + symbolHeight * 0.9f;
                        }
                        break;
                }

                // Ask the expression to add a node entity for this node
                SymbolEntity entity = AddSymbol(expression.Symbols[i], true);
                entity.Position = new Vector2(x + symbolWidth * 0.5f, y + symbolHeight * 0.5f);

                // A collision box is added only when the entity has no shape of its own, or always
                // for shape expressions, so that clicks on the cell hit it.
                if (entity.Shape == null || expression.Type == ExpType.Shape)
                {
                    entity.Collidable = true;
                    entity.AddComponent(new OABB(new Vector2(symbolWidth * 0.5f, symbolHeight * 0.5f)));
                }
                // Inserted at index 0 rather than appended, ahead of the components AddSymbol
                // attached.
                entity.InsertComponent(0, new SymbolSelector(new Vector2(symbolWidth * 0.5f, symbolHeight * 0.5f), false, false, this));

                // Make sure that the symbol selector is initialized
                entity.HandleMessage(1024, null);
            }
            #endregion

            // The height is the last row's top plus one cell; for example, five symbols in the
            // 200-wide case put the last cell at y 40, giving a height of 80.
            return y - Bounds.Top + symbolHeight + symbolSpacing;
        }

        /// <summary>
        /// Walks the entities backwards so that RemoveAt does not shift entries not yet visited.
        /// </summary>
        private void RemoveAlphabet()
        {
            // Remove select tool
            if (SelectTool != null)
            {
                SelectTool.Destroyed = true;
                entityLayer.RemoveComponent(SelectTool);
                SelectTool = null;
            }

            // Remove the entities corresponding to nodes
            for (int i = entities.Count - 1; i >= 0; i--)
            {
                entities[i].Destroyed = true;
                entityLayer.RemoveComponent(entities[i]);
                entities.RemoveAt(i);
            }
        }

        #endregion

        #region Managing Tools in the Alphabet

        /// <summary>
        /// Requires AddAlphabet to have run; with SelectTool null, the MouseDown call throws. The
        /// Deselect message may clear Tool through SymbolSelector, and the MouseDown message makes
        /// the select tool's selector set Tool to it again.
        /// </summary>
        public void SelectSelectTool()
        {
            if (Tool != null)
            {
                Tool.HandleMessage(Message.Deselect, null);
            }
            Tool = SelectTool;
            Tool.HandleMessage(Message.MouseDown, null);
        }
        #endregion

        #region Overrides

        // Reset the bounds of the alphabet - and resize it to fit the new bounds
        internal override void SetBounds(Rectangle bounds)
        {
            // The base bounds must be set first, because AddAlphabet wraps rows against Bounds.
            base.SetBounds(bounds);

            // The height is replaced with the content height, and Center is recomputed so the top
            // edge stays put; for example, top 100 and height 80 give a center y of 140.
            this.bounds.Height = AddAlphabet();
            Center = new Vector2(Center.X, this.bounds.Top + Bounds.Height * 0.5f);
        }

        // Reselect the select tool when no tool is left selected
        public override void MouseDown(Vector2 position, bool shift, bool control)
        {
            base.MouseDown(position, shift, control);

            // base.MouseDown can leave Tool empty, for example after a Deselect; sending MouseDown
            // to the select tool makes its selector set Tool back.
            if (Tool == null)
            {
                SelectTool.HandleMessage(Message.MouseDown, position);
                Selected.Add(SelectTool);
            }
        }

        #endregion
    }
}
