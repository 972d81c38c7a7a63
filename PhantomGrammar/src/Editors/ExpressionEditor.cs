using System;
using System.Collections.Generic;
using System.Linq;
using Phantom.Core;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using PhantomGrammar.Renderers;
using PhantomGrammar.GrammarCore;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Shapes;

namespace PhantomGrammar.Editors
{
    public class ExpressionEditor : ExpressionView
    {
        // Reference to the alphabet
        AlphabetControl          alphabet = null;

        // Edge we are currently changing
        public SymbolEntity      EdgeStart = null;

        // The (optional) lefthand side of an expression - for rule editor
        public ExpressionEditor  LeftHand = null;

        // Edge renderer whose endpoint is being dragged
        private EdgeRenderer     movingEdgeRenderer;

        // Last position while dragging an edge endpoint
        private Vector2          draggingConnectionDown;

        // Index of the vertex being dragged
        private int              draggingVertice = -1;

        // Maximum amount of nodes we can add - for rule editor
        public int MaxNodes = -1;

        #region Constructor

        public ExpressionEditor(SpriteFont font, Rectangle bounds, string name, bool ruleEditor) : 
            base(font, bounds, name)
        {
            InRule = ruleEditor;
        }

        #endregion

        #region Managing State

        // When the expression editor is added, store its parent for easy reference
        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);

            // Keep a reference to the alphabet
            alphabet = this.Parent.GetComponentByType<AlphabetControl>();
            if (alphabet == null)
            {
                throw new Exception("ExpressionEditor could not find AlphabetControl in its parent.");
            }
        }

        #endregion

        #region Adding and Removing Nodes/Edges from the Expression

        // Reset the dragged vertex of all selected entities
        private void ClearVertices()
        {
            for (int i = Selected.Count - 1; i >= 0; i--)
            {
	            // 1018 - MSG_SymbolEntity_DraggingVertice
                Selected[i].HandleMessage(Message.MessageType.SetSubSelection, -1);
            }
        }

        #region Mouse events

        public override void MouseDown(Vector2 position, bool shift, bool control)
        {
            // Round the position to a nice grid unit if the expression is a shape
            if (Expression.Type == ExpressionType.Shape)
            {
                position = GetGridPosition(position);
                ClearVertices();
            }

            if (tileMapRenderer != null)
            {
                mousePosition = position - Center;
                int index = -1;
                if (alphabet.Tool != null && alphabet.Tool.Symbol != null)
                {
                    index = alphabet.Tool.Symbol.Index;
                }
                tileMapRenderer.MouseDown(mousePosition, shift, control, index);
                return;
            }

            // Forward the mousedown event if the user is not placing anything
            if (alphabet.Tool == null || alphabet.Tool == alphabet.SelectTool)
            {
                base.MouseDown(position, shift, control);
            }

            // Otherwise act on special events
            else
            {
                mousePosition = position - Center;
                ClearSelected();

                SymbolEntity hover = null;
                hover = GetEntityAt(position, false);

                string label = alphabet.Tool.Symbol.Label;
                if (control)
                {
                    label = "!" + label;
                }

                // If the tool we've selected is a node tool, place a node
                if (!alphabet.Tool.Symbol.IsEdge())
                {
                    // Should we place a node of this type onto the expression
                    bool createNode = true;

                    // If we hover over an existing node, replace that node's type
                    if (hover != null && hover.Symbol != null)
                    {
                        if (Expression.Type != ExpressionType.Shape || hover.Symbol.VerticeCount() == alphabet.Tool.Symbol.VerticeCount())
                        {
                            hover.Symbol.Label = label;
                            hover.HandleMessage(Message.SymbolEntityMouseContains, position);
                            hover.HandleMessage(MessageType.PROPERTIES_CHANGED, null);
                            hover.HandleMessage(Message.MouseDown, null);
                            Selected.Add(hover);

                            createNode = false;
                        }
                    }

                    // Also prevent placing a node if the maximum has been reached
                    if (MaxNodes >= 0 && Expression.Symbols.Count >= MaxNodes)
                    {
                        createNode = false;
                    }

                    // Otherwise create a node of that type
                    if (createNode && Expression.Type != ExpressionType.TileMap && Expression.Type != ExpressionType.Voronoi)
                    {
                        // Create a new node of the specified label
                        Symbol node = new Symbol(Expression, label, false);
                        node.Vertices[0] = position - Center;

                        // Account for shape in the vertices
                        if (Expression.Type == ExpressionType.Shape)
                        {
                            if (alphabet.Tool.Symbol.VerticeCount() == 2)
                            {
                                node.Vertices[0] = position - Vector2.UnitX * 40 - Center;
                                node.Vertices[1] = position + Vector2.UnitX * 40 - Center;
                            }
                            if (alphabet.Tool.Symbol.VerticeCount() == 3)
                            {
                                node.Vertices[0] = position + new Vector2(0, -40) - Center;
                                node.Vertices[1] = position + new Vector2(40, 20) - Center;
                                node.Vertices[2] = position + new Vector2(-40, 20) - Center;
                            }
                            if (alphabet.Tool.Symbol.VerticeCount() == 4)
                            {
                                node.Vertices[0] = position + new Vector2(-40, -40) - Center;
                                node.Vertices[1] = position + new Vector2(40, -40) - Center;
                                node.Vertices[2] = position + new Vector2(40, 40) - Center;
                                node.Vertices[3] = position + new Vector2(-40, 40) - Center;
                            }
                        }

                        // Add the node
                        hover = AddSymbol(node, true);

                        // Send a message to the node to track its mouse position
                        hover.HandleMessage(Message.SymbolEntityMouseContains, position);

                        // Select the shape
                        hover.HandleMessage(Message.MouseDown, null);
                        Selected.Add(hover);

                        // If the type is string, string layout work to do with it
                        if (Expression.Type == ExpressionType.String)
                        {
                            DoStringLayout();
                        }
                    }
                }

                // Otherwise try to create an edge
                else if(hover != null && hover.Symbol != null && Expression.Type != ExpressionType.Voronoi)
                {
                    // If we're placing an edge on top of an existing edge, replace the edge's type
                    if (EdgeStart == null && hover.Symbol.IsEdge())
                    {
                        hover.Symbol.Label = label;
                        hover.HandleMessage(Message.SymbolEntityMouseContains, position);
                        hover.HandleMessage(MessageType.PROPERTIES_CHANGED, null);
                        hover.HandleMessage(Message.MouseDown, null);
                        Selected.Add(hover);
                    }
                    // Start the edge off by setting its parent node
                    // This will also establish what mode we are currently in
                    else if(EdgeStart == null && !hover.Symbol.IsEdge())
                    {
                        EdgeStart = hover;
                    }
                    // If we have a type and a start, try to form an edge
                    else if (EdgeStart != null && EdgeStart != hover && !hover.Symbol.IsEdge() && EdgeStart.Symbol.ParentExpression == hover.Symbol.ParentExpression)
                    {
                        // Create a new edge symbol between the two nodes
                        Symbol edge = new Symbol(Expression, label, false);
                        edge.Start = EdgeStart.Symbol;
                        edge.End = hover.Symbol;
                        edge.Type = alphabet.Tool.Symbol.Type;

                        // Add the symbol and handle rendering of it
                        hover = AddSymbol(edge, true);
                        hover.HandleMessage(Message.MouseDown, null);
                        Selected.Add(hover);

                        EdgeStart = null;

                        DoLayout(1, 0);
                    }

                    // Let go of the edge if the user places it on its start node
                    else if (EdgeStart != null && EdgeStart == hover)
                    {
                        EdgeStart = null;
                        Expression.Context.Errors.Add("An edge's end node cannot be the same as its start node.");
                    }
                }
                // If the user places an edge in an empty space, delete the edge creation underway
                else if (hover == null && EdgeStart != null)
                {
                    EdgeStart = null;
                }
            }

            SymbolEntity selection = null;
            if (Selected.Count == 1)
            {
                selection = Selected[0];
            }

            // Start the update phase of an edge
            if (Expression.Type == 	ExpressionType.Graph && selection != 		null && selection.Symbol.IsEdge())
            {
                movingEdgeRenderer = selection.GetComponentByType<EdgeRenderer>();
                if (movingEdgeRenderer != null)
                {
                    draggingConnectionDown = position;

                    // Check to see if the user has clicked an end of the edge
                    int end = movingEdgeRenderer.GetClosestConnection(position);
                    Vector2 pos = (end == 0) ? movingEdgeRenderer.StartPos : movingEdgeRenderer.EndPos;

                    Vector2 difference = position - pos;

                    // If the closest node is too far away, do not consider it a candidate for bending
                    if (difference.LengthSquared() > 100)
                    {
                        movingEdgeRenderer = null;
                    }
                    // Otherwise send a message that the end found is the one that will move
                    else
                    {
                        movingEdgeRenderer.HandleMessage(Message.MessageType.SetSubSelection, end);
                    }
                }
            }

            // Start the updating phase of a vertex
            if (Expression.Type == ExpressionType.Shape && selection != null && selection.Shape != null)
            {
                Vector2 cursor = selection.Shape.ClosestVertice(position);
                draggingVertice = -1;

                Vector2 difference = position - cursor;
                if (difference.LengthSquared() < 25)
                {
                    Symbol symbol = selection.Symbol;
                    for (int i = 0; i < symbol.VerticeCount(); i++)
                    {
                        if ((symbol.Vertices[i] + Center - cursor).LengthSquared() < 25)
                        {
                            draggingVertice = i;
                            break;
                        }
                    }
                }

                selection.HandleMessage(Message.MessageType.SetSubSelection, draggingVertice);
            }
        }

        public override void MouseMove(Vector2 position, bool shift, bool control, bool button)
        {
            // Round the position to a nice grid unit if the expression is a shape
            if (Expression.Type == ExpressionType.Shape)
            {
                position = GetGridPosition(position);
            }

            if (tileMapRenderer != null)
            {
                mousePosition = position - Center;
                int index = -1;
                if (alphabet.Tool != null && alphabet.Tool.Symbol != null)
                {
                    index = alphabet.Tool.Symbol.Index;
                }

                tileMapRenderer.MouseMove(mousePosition, shift, control, button, index);
                hovering = tileMapRenderer.GetSymbolAt(mousePosition);
                if (hovering != null)
                {
                    hoveringPosition.X = Center.X + (hovering.Index % Expression.Width - Expression.Width * 0.5f) * tileMapRenderer.TileSize;
                    hoveringPosition.Y = Center.Y + (hovering.Index / Expression.Width - Expression.Height * 0.5f) * tileMapRenderer.TileSize;
                }
                return;
            }

            // Update moving an edge endpoint
            if (movingEdgeRenderer != null)
            {
                movingEdgeRenderer.HandleMessage(MessageType.SYMBOL_DRAG, position - draggingConnectionDown);
                draggingConnectionDown = position;
            }

            base.MouseMove(position, shift, control, button);
        }

        #endregion

        // Extend the add symbol method to give the new nodes new ReplaceIds.
        protected override SymbolEntity AddSymbol(Symbol node, bool addToEntities)
        {
            if (InRule && node.ReplaceID < 0)
            {
                node.ReplaceID = node.ParentExpression.GetFirstAvailabeReplaceID(0);
            }

            return base.AddSymbol(node, addToEntities);
        }

        #endregion

        // Extend render method with special drawing for rule editors
        public override void Render(RenderInfo info)
        {
            // Draw an endpoint cursor when the user is setting an endpoint
            if (EdgeStart != null)
            {
                if (Active)
                {
                    info.Canvas.StrokeColor = colorActive;
                    info.Canvas.LineWidth = 2;
                    info.Canvas.StrokeLine(EdgeStart.Position, Center + mousePosition);
                }
                else
                {
                    EdgeStart = null;
                }
            }

            // Draw a grid for shapes expression context
            if (Expression.Type == ExpressionType.Shape)
            {
                int length = (int)System.Math.Round(Bounds.Width / tileSize);
                int height = (int)System.Math.Round(Bounds.Height / tileSize);

                info.Canvas.StrokeColor = colorInactive;
                info.Canvas.LineWidth = 1;
                for (int i = 0; i < length; i++)
                {
                    info.Canvas.StrokeLine(
                        new Vector2(Center.X - (length/2 - i) * tileSize, Bounds.Top + 2),
                        new Vector2(Center.X - (length/2 - i) * tileSize, Bounds.Bottom - 2));
                }
                for (int j = 0; j < height; j++)
                {
                    info.Canvas.StrokeLine(
                        new Vector2(Bounds.Left + 2, Center.Y - (height/2 - j) * tileSize),
                        new Vector2(Bounds.Right - 2, Center.Y - (height/2 - j) * tileSize));
                }
            }

            // Draw the outline of the rule's left hand shape
            if (LeftHand != null && LeftHand.Expression != null && LeftHand.Expression.Type == ExpressionType.Shape && LeftHand.Expression.Symbols.Count > 0)
            {
                Symbol selected = LeftHand.Expression.Symbols[0];

                info.Canvas.StrokeColor = colorActive;
                info.Canvas.LineWidth = 2;
                if (selected.VerticeCount() == 1)
                {
                    info.Canvas.StrokeCircle(Center + selected.Vertices[0], 10);
                }
                else
                {
                    for (int i = 0; i < selected.VerticeCount(); i++)
                    {
                        info.Canvas.StrokeLine(Center + selected.Vertices[i], Center + selected.Vertices[(i + 1) % selected.VerticeCount()]);
                    }
                }
            }
            
            base.Render(info);
        }

        #region Dragging entities

        // Add mouse up methods for specific types of nodes
        public override void MouseUp()
        {
            // Drop an edge
            if (movingEdgeRenderer != null)
            {
                SymbolEntity closest = GetEntityAt(mousePosition + Center, false, movingEdgeRenderer.Parent as SymbolEntity);
                
                movingEdgeRenderer.HandleMessage(MessageType.DROPPED_ACTOR, closest);
                movingEdgeRenderer = null;
            }

            // Drop a string tile
            if (Expression.Type == ExpressionType.String)
            {
                EndDragString();
            }

            base.MouseUp();
        }

        private void EndDragString()
        {
            bool shuffle = false;

            int verticalStep = (bounds.Height - StringNodeSpacing) / (StringNodeHeight + StringNodeSpacing);

            // Go through all the selected nodes that are symbols, and sort
            for (int k = 0; k < Selected.Count; k++)
            {
                // Layout the string
                int i = (int)System.Math.Floor((double)((Selected[k].Position.X - bounds.Left) / (StringNodeWidth + StringNodeSpacing)));
                int j = (int)System.Math.Floor((double)((Selected[k].Position.Y - bounds.Top) / (StringNodeHeight + StringNodeSpacing)));

                // Transform this to an index into the grid
                int newIndex = System.Math.Min(i * verticalStep + j, Expression.Symbols.Count - 1);

                // Snap symbols together unless we find a match
                Symbol sy = Selected[k].Symbol;
                if (sy.Index != newIndex)
                {
                    Expression.Symbols.RemoveAt(sy.Index);
                    Expression.Symbols.Insert(newIndex, sy);

                    entities.RemoveAt(sy.Index);
                    entities.Insert(newIndex, Selected[k]);
                    shuffle = true;
                }
            }

            if (shuffle)
            {
                Expression.SetIndices();
            }
        }

        #endregion

        // Methods to alter the underlying expression
        #region Operations on the expression

        public virtual void DeleteSelectedSymbols()
        {
            if (Expression.Type == ExpressionType.TileMap || Expression.Type == ExpressionType.Voronoi)
            {
                return;
            }
            if (Expression.Type == ExpressionType.Graph)
            {
                Expression.CreateInputsAndOutputs();
            }
            // Remove symbols and any associated entities
            for (int i = 0; i < Selected.Count; i++)
            {
                Selected[i].Destroyed = true;
                entityLayer.RemoveComponent(Selected[i]);

                Symbol symbol = Selected[i].Symbol;
                if (Expression.Type == ExpressionType.Graph)
                {
                    Expression.RemoveEdges(symbol);
                }
                Expression.Symbols.Remove(symbol);
                entities.Remove(Selected[i]);
            }

            Expression.SetIndices();

            // Update which entities are in which layer
            SetExpression(Expression);
        }

        public void TransformSelected(string value)
        {
            if (tileMapRenderer != null)
            {
                tileMapRenderer.TransformSelected(value);
            }

            for (int i = 0; i < Selected.Count; i++)
            {
                Symbol symbol = Selected[i].Symbol;
                symbol.Parse(value);

                Selected[i].HandleMessage(MessageType.PROPERTIES_CHANGED, null);
            }
        }

        // Rotate any selected components
        public void RotateSelectedShapes()
        {
            if (Expression.Type != ExpressionType.Shape)
            {
                return;
            }
            for (int i = 0; i < Selected.Count; i++)
            {
                Symbol symbol = Selected[i].Symbol;
                if (symbol.VerticeCount() >= 2)
                {
                    Vector2 first = symbol.Vertices[0];
                    for (int j = 1; j < symbol.VerticeCount(); j++)
                    {
                        symbol.Vertices[j - 1] = symbol.Vertices[j];
                    }
                    symbol.Vertices[symbol.VerticeCount() - 1] = first;

                    Selected[i].HandleMessage(Message.ExpressionViewUpdateSymbolPosition, null);
                }
            }
        }
        #endregion
    }
}
