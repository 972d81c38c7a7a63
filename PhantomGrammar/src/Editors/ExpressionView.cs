/*
 * Displays one grammar Expression inside a screen rectangle and lets the user edit it with the
 * mouse. SetExpression turns each symbol into a SymbolEntity whose components depend on the
 * expression type, keeps entities[i] paired with Symbols[i], and adds the entities to the
 * EntityLayer found among the view's ancestors. A tile map is the exception: it is shown by one
 * TileMapRenderer instead of per-symbol entities. Layout runs through that same layer: DoLayout
 * ticks it so movers settle, graph nodes without coordinates are placed from their neighbours,
 * strings are stacked in columns, and Untangle repeats layout while crossing edges are pushed
 * apart. Mouse handlers, hit testing and the selection queries act on the entities but defer to
 * the tile map renderer whenever one exists, and Render draws the frame, the title and a hover
 * tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Shapes;
using Phantom.Misc;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Voronoi;
using PhantomGrammar.Renderers;

namespace PhantomGrammar.Editors
{
    /// <summary>
    /// A Component with no position of its own; it acts through the cached EntityLayer ancestor.
    /// The renderers it attaches receive the view itself, so they can read its bounds, Center and
    /// InRule.
    /// </summary>
    public class ExpressionView : Component
    {
        /// <summary>
        /// Cell size and gap for DoStringLayout, which centres each string symbol in a
        /// StringNodeWidth by StringNodeHeight cell with StringNodeSpacing between cells and from
        /// the view's edge.
        /// </summary>
        public static int StringNodeWidth = 160;
        public static int StringNodeHeight = 20;
        public static int StringNodeSpacing = 2;
        /// <summary>
        /// Frame and title colour in Render, chosen by Active.
        /// </summary>
        protected static Color colorActive = Color.Yellow;
        protected static Color colorInactive = Color.Silver;

        protected Expression expression;
        /// <summary>
        /// Written only by SetBounds, so that Center always stays the midpoint of these bounds.
        /// </summary>
        protected Rectangle bounds;

        public Expression Expression { get { return expression; } set { SetExpression(value); } }
        public Rectangle Bounds { get { return bounds; } }
        /// <summary>
        /// Node positions, tile positions and the stored mouse positions are all measured from this
        /// point.
        /// </summary>
        public Vector2 Center { get; protected set; }
        /// <summary>
        /// Tile edge length used to place tile symbols in AddSymbol; DetermineTileSize overwrites
        /// it and rebuilds the view when it changes.
        /// </summary>
        public float tileSize = 20;
        /// <summary>
        /// Spacing of the snapping grid in GetGridPosition.
        /// </summary>
        protected float gridSize = 10;

        /// <summary>
        /// Entry i represents expression.Symbols[i]. Several methods look entities up by
        /// Symbol.Index, including edge endpoints, so the order must match the symbol list.
        /// </summary>
        public List<SymbolEntity> entities;
        /// <summary>
        /// Kept in click order: GetFirstSelectedIndex reads the first entry and
        /// GetLastSelectedSymbol reads the last.
        /// </summary>
        public List<SymbolEntity> Selected = new List<SymbolEntity>();
        /// <summary>
        /// Non-null only while a tile map is shown; during that time mouse input, messages and
        /// selection queries go to it instead of the entity list.
        /// </summary>
        protected TileMapRenderer tileMapRenderer;
        protected EntityLayer entityLayer;

        private Grammar grammar;
        /// <summary>
        /// The setter pushes the new alphabet to every existing entity so their renderers use it.
        /// Entities created later receive the alphabet through AddSymbol instead.
        /// </summary>
        public Grammar Grammar
        {
            get { return grammar; }
            set
            {
                grammar = value;

                for (int index = 0; index < entities.Count; ++index)
                {
                    entities[index].HandleMessage(Message.GrammarAlphabet, grammar.Alphabet);
                }
            }
        }

        /// <summary>
        /// Passed to every renderer. When set, CenterExpression also moves contained symbols, and
        /// GetEntityAt no longer climbs from a contained symbol to its container.
        /// </summary>
        internal bool InRule;
        public SpriteFont Font;

        private int previousWidth = -1;
        private int previousHeight = -1;
        public string Name = "";
        public bool Active;

        /// <summary>
        /// Both positions are relative to Center. moving turns true once the pointer has travelled
        /// more than 5 units from the press with the button held.
        /// </summary>
        protected Vector2 mousePosition;
        protected Vector2 mouseDownPosition;
        protected Boolean moving;

        /// <summary>
        /// Starts as None, so the first real expression always differs from it and forces a Clear.
        /// </summary>
        private ExpressionType previousType = ExpressionType.None;

        public bool InspectorView = false;
        /// <summary>
        /// The symbol under the pointer, whose label and members Render lists; hoveringPosition is
        /// the screen point next to which that tooltip is drawn.
        /// </summary>
        protected Symbol hovering;
        protected Vector2 hoveringPosition;

        /// <summary>
        /// SetBounds runs before any expression exists, so its CenterExpression call returns at
        /// once and only Center is set here.
        /// </summary>
        public ExpressionView(SpriteFont font, Rectangle bounds, String name)
        {

            Name = name;
            Font = font;
            entities = new List<SymbolEntity>();

            SetBounds(bounds);
        }

        /// <summary>
        /// Recomputes Center, re-centres the current expression on it, then passes the new
        /// rectangle to every entity and to the tile map renderer so they can follow.
        /// </summary>
        internal virtual void SetBounds(Rectangle bounds)
        {
            this.bounds = bounds;
            Center = new Vector2(Bounds.Left + Bounds.Width * 0.5f, Bounds.Top + Bounds.Height * 0.5f);

            CenterExpression();

            for (int index = 0; index < entities.Count; ++index)
            {
                entities[index].HandleMessage(Message.GrammarViewSetBounds, bounds);
            }

            if (tileMapRenderer != null)
                tileMapRenderer.HandleMessage(Message.GrammarViewSetBounds, bounds);
        }

        /// <summary>
        /// Snaps a screen point to a grid anchored at Center rather than at the origin. Example
        /// with gridSize 10, Center (100,100) and point (123,96): the offset (23,-4) divides to
        /// (2.3,-0.4), rounds to (2,0) and scales to (20,0), giving (120,100). Math.Round rounds
        /// halves to even, so 2.5 becomes 2.
        /// </summary>
        public Vector2 GetGridPosition(Vector2 position)
        {
            position -= Center;
            position.X = (float)Math.Round(position.X / gridSize) * gridSize;
            position.Y = (float)Math.Round(position.Y / gridSize) * gridSize;
            position += Center;

            return position;
        }

        /// <summary>
        /// Half-open test: the left and top edges count as inside, the right and bottom edges do
        /// not.
        /// </summary>
        public bool MouseInView(int x, int y)
        {
            return x >= bounds.Left && x < bounds.Right && y >= bounds.Top && y < bounds.Bottom;
        }

        /// <summary>
        /// The layer is looked up again whenever the ancestry changes; while it is null, entities
        /// are still created but never added to or removed from any layer.
        /// </summary>
        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();
            entityLayer = GetAncestor<EntityLayer>();
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            entityLayer = GetAncestor<EntityLayer>();
        }

        /// <summary>
        /// Rebuilds the view for a new expression: clears it when required, handles tile maps
        /// through a single renderer, and otherwise reuses, trims or creates one entity per symbol
        /// before laying them out.
        /// </summary>
        protected virtual void SetExpression(Expression value)
        {
            // A null value is ignored, and the previous expression stays on screen.
            if (value == null)
                return;

            // Entities are kept only when the new type equals the previous type and is not Graph,
            // Voronoi or TileMap. Every other case starts from an empty view.
            if ((expression != null && value.Type != expression.Type) ||
                    (value.Type == ExpressionType.Graph || value.Type == ExpressionType.Voronoi) || 
                        value.Type != previousType)
                Clear();
            else if (value.Type == ExpressionType.TileMap)
                Clear();

            expression = value;
            previousType = expression.Type;

            previousWidth = expression.Width;
            previousHeight = expression.Height;

            // A tile map gets no per-symbol entities. One TileMapRenderer covering the whole
            // bounds draws all tiles, and the method stops here.
            if (expression.Type == ExpressionType.TileMap)
            {
                Expression alphabet = null;
                if (Grammar != null)
                    alphabet = Grammar.Alphabet;

                // The renderer is created only when the layer is attached to a parent; otherwise
                // tileMapRenderer stays null and the view treats the expression as having no tile
                // map.
                if (entityLayer != null && entityLayer.Parent != null)
                    entityLayer.AddComponent(tileMapRenderer = new TileMapRenderer(Center, this, expression, alphabet, new Vector2(bounds.Width, bounds.Height)));

                return;
            }

            // Surplus entities are removed from the end, so the remaining indices still line up
            // with Symbols.
            if (entities.Count > expression.Symbols.Count)
            {
                for (int index = entities.Count - 1; index >= expression.Symbols.Count; index--)
                {
                    entities[index].Destroyed = true;
                    entityLayer.RemoveComponent(entities[index]);
                    entities.RemoveAt(index);
                }
            }

            // Existing entities are updated in place and missing ones are appended, so after this
            // loop entities has exactly one entry per symbol.
            for (int index = 0; index < expression.Symbols.Count; ++index)
            {
                if (index < entities.Count)
                {
                    SetSymbol(entities[index], expression.Symbols[index]);
                }
                else if (index < expression.Symbols.Count)
                {
                    AddSymbol(expression.Symbols[index], true);
                }
            }

            // Edges are linked only after every entity exists, because an edge's start or end can
            // have a higher index than the edge itself.
            for (int index = 0; index < expression.Symbols.Count; ++index)
            {
                if (expression.Symbols[index].IsEdge())
                {
                    CheckEdge(index);
                }
            }

            // Graph nodes that arrived without coordinates get positions from their neighbours
            // before the first layout step.
            if (value.Type == ExpressionType.Graph)
                PositionGraphNodes();

            // A single layer update with zero elapsed time lets the newly added entities apply
            // their components once.
            DoLayout(1, 0.0f);

            // String symbols ignore the graph layout and are stacked into columns.
            if (value.Type == ExpressionType.String)
            {
                DoStringLayout();
            }
        }

        /// <summary>
        /// The tile size is the largest whole size that fits both dimensions, capped at 30. Integer
        /// division is used, so Width and Height must be nonzero. Example: bounds 400x300 and a
        /// 20x10 map give 400/20 = 20 and 300/10 = 30, so the size is 20.
        /// </summary>
        internal void DetermineTileSize()
        {
            float size = tileSize;
            size = (float)Math.Round((double)Math.Min(30, Math.Min(bounds.Width/Expression.Width, bounds.Height/Expression.Height)));

            // Tile entities store their size when created, so a changed size rebuilds them all.
            if (size != tileSize)
            {
                tileSize = size;
                Clear();
                SetExpression(Expression);
            }
        }

        /// <summary>
        /// Gives a position to every graph node whose entity is still unplaced. It works in passes:
        /// a node is placed from the average of at least two placed neighbours, else from its first
        /// placed input, and a node with no inputs goes to Center. After ten passes, anything left
        /// is sent to Center, which guarantees the loop ends.
        /// </summary>
        private void PositionGraphNodes()
        {
            expression.CreateInputsAndOutputs();

            List<Symbol> pendingPosition = new List<Symbol>();

            for(int index = 0; index < expression.Symbols.Count; ++index)
            {
                if (index < entities.Count)
                {
                    // Any coordinate at or above this value marks the entity as not yet placed.
                    // AddSymbol gives such a position to nodes whose first vertex has a NaN X.
                    if (entities[index].Position.X >= 3.062541e38f || entities[index].Position.Y >= 3.062541e38f)
                        pendingPosition.Add(expression.Symbols[index]);
                }
            }

            // Pass budget: during the pass where count reaches 0, every remaining node falls back
            // to Center.
            int count = 10;

            while(pendingPosition.Count > 0)
            {
                for (int index = 0; index < pendingPosition.Count; )
                {
                    Symbol symbol = pendingPosition[index];
                    Entity entity = entities[symbol.Index];
                    bool positioned = false;

                    // Needs more than one connection in total; PlaceNodeOnAveragePosition also
                    // requires at least two of those neighbours to be placed already.
                    if (!positioned && symbol.Inputs.Count + symbol.Outputs.Count > 1)
                    {
                        positioned |= PlaceNodeOnAveragePosition(symbol, entity);
                    }

                    // The else-if below is reached only when the node has no inputs, so a source
                    // node goes straight to Center.
                    if (!positioned && symbol.Inputs.Count > 0)
                    {
                        positioned |= PlaceNodeAccordingAnInput(symbol, entity);
                    }
                    else if (!positioned && symbol.Inputs.Count == 0)
                    {
                        positioned |= PlaceNodeInCenter(symbol, entity);
                    }

                    if (count == 0 && !positioned)
                    {
                        positioned |= PlaceNodeInCenter(symbol, entity);
                    }

                    if (positioned)
                    {
                        // Each axis gets an offset equal to the difference of two random draws
                        // times 5. This keeps nodes that were placed on the same point, such as
                        // several at Center, from overlapping exactly.
                        entity.Position.X += (float)(Expression.Context.Random.NextDouble() - Expression.Context.Random.NextDouble()) * 5;
                        entity.Position.Y += (float)(Expression.Context.Random.NextDouble() - Expression.Context.Random.NextDouble()) * 5;

                        // Placed nodes leave the list without advancing index; unplaced ones stay
                        // for the next pass, when more neighbours may be placed.
                        pendingPosition.RemoveAt(index);
                    }
                    else
                        ++index;
                }

                --count;
            }
        }

        /// <summary>
        /// Averages the positions of the placed nodes on both sides of the node's inputs and
        /// outputs. Example: placed neighbours at (0,0) and (10,20) give (5,10). With only one
        /// placed neighbour it returns false, leaving the node to the single-input rule.
        /// </summary>
        private bool PlaceNodeOnAveragePosition(Symbol node, Entity entity)
        {
            int validConnections = 0;
            Vector2 center = new Vector2();

            for (int index = 0; index < node.Inputs.Count; ++index)
            {
                if (node.Inputs[index].Start != null)
                {
                    Vector2 point = entities[node.Inputs[index].Start.Index].Position;

                    // Neighbours below this value on both axes count as placed; the others are
                    // skipped.
                    if (point.X < 1.9327352e9f && point.Y < 1.9327352e9f)
                    {
                        center += point;
                        validConnections++;
                    }
                }
            }

            for (int index = 0; index < node.Outputs.Count; ++index)
            {
                if (node.Outputs[index].End != null)
                {
                    Vector2 point = entities[node.Outputs[index].End.Index].Position;

                    if (point.X < 1.9327352e9f && point.Y < 1.9327352e9f)
                    {
                        center += point;
                        validConnections++;
                    }
                }
            }

            if (validConnections > 1)
            {
                center /= validConnections;
                entity.Position = center;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the position of the first input whose start entity is placed, then tells the
        /// entity to write that position back to its symbol.
        /// </summary>
        private bool PlaceNodeAccordingAnInput(Symbol n, Entity e)
        {
            for (int index = 0; index < n.Inputs.Count; ++index)
            {
                if (n.Inputs[index].Start != null)
                {
                    Vector2 point = entities[n.Inputs[index].Start.Index].Position;
                    if (point.X < 1.9327352e9f && point.Y < 1.9327352e9f)
                    {
                        e.Position.X = point.X;
                        e.Position.Y = point.Y;
                        e.HandleMessage(Message.ExpressionViewUpdateGrammarPosition);

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same as PlaceNodeAccordingAnInput, but uses the end entities of the node's outputs.
        /// </summary>
        private bool PlaceNodeAccordingAnOutput(Symbol n, Entity e)
        {
            for (int index = 0; index < n.Outputs.Count; ++index)
            {
                if (n.Outputs[index].End != null)
                {
                    Vector2 point = entities[n.Outputs[index].End.Index].Position;
                    if (point.X < 1.9327352e9f && point.Y < 1.9327352e9f)
                    {
                        e.Position.X = point.X;
                        e.Position.Y = point.Y;
                        e.HandleMessage(Message.ExpressionViewUpdateGrammarPosition);

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Always succeeds, which is what lets PositionGraphNodes empty its list.
        /// </summary>
        private bool PlaceNodeInCenter(Symbol n, Entity e)
        {
            e.Position.X = Center.X;
            e.Position.Y = Center.Y;

            return true;
        }

        /// <summary>
        /// Removes the tile map renderer and every entity from the layer and empties the list.
        /// Entities are marked Destroyed even when no layer is known.
        /// </summary>
        private void Clear()
        {
            if (tileMapRenderer != null && entityLayer != null)
            {
                entityLayer.RemoveComponent(tileMapRenderer);
                tileMapRenderer = null;
            }

            for (int index = entities.Count - 1; index >= 0; index--)
            {
                entities[index].Destroyed = true;

                if(entityLayer != null)
                    entityLayer.RemoveComponent(entities[index]);
            }

            entities.Clear();
        }

        /// <summary>
        /// Builds the entity for one symbol, with components chosen by expression type. When
        /// addToEntities is false the caller stores the entity itself, as SetSymbol does when
        /// replacing one. The result is null for a type no case handles.
        /// </summary>
        protected virtual SymbolEntity AddSymbol(Symbol symbol, bool addToEntities)
        {
            SymbolEntity entity = null;
            // Default position is the symbol's first vertex; most cases replace it.
            Vector2 pos = symbol.Vertices[0];

            Expression alphabet = null;
            if (Grammar != null)
                alphabet = Grammar.Alphabet;

            // An untyped expression takes the grammar's type. This changes the expression itself,
            // not just the view.
            if (expression.Type == ExpressionType.None && Grammar != null)
                expression.Type = Grammar.Type;

            switch (expression.Type)
            {
                case ExpressionType.String:
                    // A provisional slot 20 units per index down from the top-left corner;
                    // DoStringLayout later moves it into its column.
                    pos = new Vector2(Bounds.Left, Bounds.Top + symbol.Index * 20);
                    entity = new SymbolEntity(symbol, pos);
                    entity.AddComponent(new OABB(new Vector2(80, 10)));
                    entity.AddComponent(new StringRenderer(alphabet, this, InRule));
                    break;
                case ExpressionType.Graph:
                    if (symbol.IsEdge())
                    {
                        // Both endpoint entities must already exist, otherwise the edge is created
                        // with no endpoints. CheckEdge links them later.
                        if (symbol.Start != null && symbol.End != null && symbol.Start.Index >= 0 && symbol.Start.Index < entities.Count && symbol.End.Index >= 0 && symbol.End.Index < entities.Count)
                        {
                            SymbolEntity start = entities[symbol.Start.Index];
                            SymbolEntity end = entities[symbol.End.Index];

                            pos = (start.Position + end.Position) * 0.5f;
                            entity = new SymbolEntity(symbol, pos);
                            entity.AddComponent(new EdgeRenderer(alphabet, start, end, this, InRule));
                        }
                        else
                        {
                            entity = new SymbolEntity(symbol, pos);
                            entity.AddComponent(new EdgeRenderer(alphabet, null, null, this, InRule));
                        }
                    }
                    else
                    {
                        // A NaN X means the node has no coordinates, so it is marked unplaced for
                        // PositionGraphNodes.
                        if (float.IsNaN(symbol.Vertices[0].X))
                            pos = new Vector2(float.MaxValue, float.MaxValue);

                        entity = new SymbolEntity(symbol, pos + Center);
                        entity.AddComponent(new Mover(Vector2.Zero, 0.15f, 0.25f, 0.25f));
                        entity.AddComponent(new NodeRenderer(alphabet, Center, this, InRule));

                        // Confinement is added only when the view has a real width, so an empty
                        // rectangle does not trap nodes.
                        if(Bounds.Width > 0)
                            entity.AddComponent(new ConfineToBounds(Bounds));
                    }
                    break;
                case ExpressionType.TileMap:
                    // Tiles are laid out row by row and centred on Center. Example: a 4x3 map,
                    // tileSize 20, index 6: tx = 2, ty = 1, so the tile centre is (50,30).
                    // Subtracting the half-map (40,30) gives (10,0), which is then offset by
                    // Center.
                    int tx = symbol.Index % expression.Width;
                    int ty = symbol.Index / expression.Width;

                    float x = (tx + 0.5f) * tileSize;
                    float y = (ty + 0.5f) * tileSize;

                    x -= expression.Width * 0.5f * tileSize;
                    y -= expression.Height * 0.5f * tileSize;

                    x += Center.X;
                    y += Center.Y;

                    pos = new Vector2(x, y);
                    entity = new SymbolEntity(symbol, pos);
                    entity.AddComponent(new OABB(new Vector2(tileSize * 0.5f, tileSize * 0.5f)));
                    entity.AddComponent(new TileRenderer(alphabet, this, tileSize));
                    break;
                case ExpressionType.Voronoi:
                    // The Voronoi diagram is built on first need, before any cell or edge lookup.
                    if(expression.Voronoi == null)
                        expression.RecreateVoronoi();

                    // Half the expression size, passed to the Voronoi renderers.
                    Vector2 delta = new Vector2(Expression.Width * 0.5f, Expression.Height * 0.5f);

                    if (symbol.IsEdge())
                    {
                        // Edges and cells found in the diagram are drawn by Voronoi renderers
                        // anchored at Center. Anything not found falls back to the plain graph
                        // edge or node rendering.
                        VoronoiEdge edge = expression.Voronoi.FindEdge(symbol.Index);
                        if (edge != null)
                        {
                            entity = new SymbolEntity(symbol, Center);
                            entity.AddComponent(new VoronoiEdgeRenderer(edge, alphabet, delta, this));
                        }
                        else
                        {
                            SymbolEntity start = entities[symbol.Start.Index];
                            SymbolEntity end = entities[symbol.End.Index];

                            pos = (start.Position + end.Position) * 0.5f;
                            entity = new SymbolEntity(symbol, pos);
                            entity.AddComponent(new EdgeRenderer(alphabet, start, end, this, InRule));
                        }
                    }
                    else
                    {
                        VoronoiCell cell = expression.Voronoi.FindCell(symbol.Index);
                        if (cell != null)
                        {
                            entity = new SymbolEntity(symbol, Center);
                            entity.AddComponent(new VoronoiCellRenderer(cell, alphabet, delta, this));
                        }
                        else
                        {
                            entity = new SymbolEntity(symbol, pos + Center);
                            entity.AddComponent(new Mover(Vector2.Zero, 0.15f, 0.25f, 0.25f));
                            entity.AddComponent(new NodeRenderer(alphabet, Center, this, InRule));
                        }
                    }
                        
                    break;

                case ExpressionType.Shape:
                    entity = new SymbolEntity(symbol, pos);
                    entity.AddComponent(new ShapeRenderer(alphabet, this, InRule));
                    break;
            }

            // Only non-null entities are stored or added to the layer.
            if (entity != null)
            {
                if (addToEntities)
                    entities.Add(entity);

                if (entityLayer != null)
                    entityLayer.AddComponent(entity);
            }

            return entity;
        }

        /// <summary>
        /// Sends an edge entity its start and end entities. Each endpoint is skipped when missing
        /// or when its index has no entity yet.
        /// </summary>
        private void CheckEdge(int index)
        {
            Symbol symbol = Expression.Symbols[index];

            if (symbol.Start != null && symbol.Start.Index >= 0 && symbol.Start.Index < entities.Count)
            {
                Entity start = entities[symbol.Start.Index];
                if (index < entities.Count)
                    entities[index].HandleMessage(Message.ExpressionViewGetGrammarStart, start);
            }

            if (symbol.End != null && symbol.End.Index >= 0 && symbol.End.Index < entities.Count)
            {
                Entity end = entities[symbol.End.Index];
                if (index < entities.Count)
                    entities[index].HandleMessage(Message.ExpressionViewGetGrammarEnd, end);
            }
        }

        /// <summary>
        /// Points an existing entity at a new symbol. In graph-like types an entity cannot change
        /// between edge and node, because the two use different components, so it is destroyed and
        /// rebuilt at the same index.
        /// </summary>
        private void SetSymbol(SymbolEntity entity, Symbol symbol)
        {
            switch (Expression.Type)
            {
                case ExpressionType.String:
                case ExpressionType.TileMap:
                case ExpressionType.Shape:
                    entity.HandleMessage(Message.ExpressionViewSetSymbol, symbol);
                    break;
                case ExpressionType.Graph:
                case ExpressionType.Voronoi:
                    Symbol previous = entity.Symbol;

                    if (previous.IsEdge() == symbol.IsEdge())
                    {
                        entity.HandleMessage(Message.ExpressionViewSetSymbol, symbol);
                    }
                    else
                    {
                        entity.Destroyed = true;
                        entityLayer.RemoveComponent(entity);

                        entities[symbol.Index] = AddSymbol(symbol, false);
                    }

                    break;
            }
        }

        /// <summary>
        /// Moves the graph so the bounding box of its node vertices is centred on Center. String
        /// layout, Shape and Voronoi are only refreshed in place. The symbol vertices themselves
        /// are shifted, so the expression's data changes.
        /// </summary>
        public virtual void CenterExpression()
        {
            if (Expression == null)
                return;

            if (Expression.Type == ExpressionType.String)
            {
                DoStringLayout();
                return;
            }
            else if (Expression.Type == ExpressionType.Shape)
            {
                foreach (Entity entity in entities)
                    entity.HandleMessage(Message.ExpressionViewUpdateSymbolPosition, null);

                return;
            }
            else if (Expression.Type == ExpressionType.Voronoi)
            {
                foreach (Entity entity in entities)
                    entity.HandleMessage(Message.ExpressionViewUpdateSymbolPosition, null);

                return;
            }

            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);

            for (int index = 0; index < entities.Count; ++index)
            {
                Symbol symbol = entities[index].Symbol;

                if (symbol.IsEdge())
                    continue;

                // Outside rules, contained symbols neither count toward the box nor move.
                if (symbol.Container != null && !InRule)
                    continue;

                min.X = Math.Min(min.X, symbol.Vertices[0].X);
                min.Y = Math.Min(min.Y, symbol.Vertices[0].Y);

                max.X = Math.Max(max.X, symbol.Vertices[0].X);
                max.Y = Math.Max(max.Y, symbol.Vertices[0].Y);
            }

            // Example: vertices (0,0) and (10,20) give a box centre of (5,10); they become
            // (-5,-10) and (5,10), placed at Center plus those offsets.
            Vector2 center = (min + max) * 0.5f;

            for (int index = 0; index < entities.Count; ++index)
            {
                Symbol symbol = entities[index].Symbol;

                if (symbol.IsEdge())
                    continue;

                if (symbol.Container != null && !InRule)
                    continue;

                symbol.Vertices[0] -= center;

                entities[index].Position = Center + symbol.Vertices[0];
            }

            // Sent to every entity, edges included, after all nodes have moved.
            for (int index = 0; index < entities.Count; ++index)
            {
                entities[index].HandleMessage(Message.SetSymbolEntityPosition);
            }
        }

        /// <summary>
        /// Advances the entity layer iterations times with the given elapsed time so movers and
        /// confinement act, then broadcasts SymbolEntityUpdateMover. Without a layer nothing
        /// happens; strings are laid out directly instead.
        /// </summary>
        public virtual void DoLayout(int iterations, float elapsed)
        {
            if (Expression.Type == ExpressionType.String)
            {
                DoStringLayout();
                return;
            }

            if (entityLayer != null)
            {
                while (iterations > 0)
                {
                    --iterations;
                    entityLayer.Update(elapsed);
                }

                HandleMessage(Message.SymbolEntityUpdateMover);
            }
        }

        /// <summary>
        /// Fills columns from the top-left corner and wraps to a new column when the next centre
        /// would pass the bottom margin. Example: top 0 and height 100 give centres at 12, 34, 56
        /// and 78; the next would be 100, which is past 88, so it wraps with x moved right by 162.
        /// </summary>
        public virtual void DoStringLayout()
        {
            float x = bounds.Left + StringNodeWidth * 0.5f + StringNodeSpacing;
            float y = bounds.Top + StringNodeHeight * 0.5f + StringNodeSpacing;

            for (int index = 0; index < expression.Symbols.Count && index < entities.Count; ++index)
            {
                entities[index].Position.X = x;
                entities[index].Position.Y = y;

                y += StringNodeHeight + StringNodeSpacing;

                if (y > bounds.Bottom - StringNodeHeight * 0.5f - StringNodeSpacing)
                {
                    y = bounds.Top + StringNodeHeight * 0.5f + StringNodeSpacing;
                    x += StringNodeWidth + StringNodeSpacing;
                }
            }
        }

        /// <summary>
        /// Two edges count as crossing only when both have endpoints and both entities have a
        /// positive "strength" property. Each segment, taken from the symbols' vertices, is
        /// shortened by 3 units at both ends so edges that meet at a shared node do not register.
        /// Example: (0,0)-(10,0) becomes (3,0)-(7,0).
        /// </summary>
        private bool AreEntangled(Symbol edge1, Symbol edge2)
        {
            if (edge1.Start == null || edge1.End == null || edge2.Start == null || edge2.End == null)
                return false;

            if (entities[edge1.Index].Properties.GetFloat("strength", 0) <= 0)
                return false;

            if (entities[edge2.Index].Properties.GetFloat("strength", 0) <= 0)
                return false;

            Vector2 start1 = edge1.Start.Vertices[0];
            Vector2 end1 = edge1.End.Vertices[0];

            Vector2 start2 = edge2.Start.Vertices[0];
            Vector2 end2 = edge2.End.Vertices[0];

            Vector2 delta = end1 - start1;
            delta = PhantomUtils.SafeNormalize(delta);

            start1 += delta * 3;
            end1 -= delta * 3;

            delta = end2 - start2;
            delta = PhantomUtils.SafeNormalize(delta);

            start2 += delta * 3;
            end2 -= delta * 3;

            return PhantomUtils.HasIntersection(start1, end1, start2, end2);
        }

        /// <summary>
        /// Script entry point: accepts no parameters or one boolean parameter. Any other parameter
        /// list records a syntax error, but the untangle still runs.
        /// </summary>
        public virtual void Untangle(List<object> parameters)
        {
            bool generateError = false;

            if (parameters.Count > 1 || (parameters.Count == 1 && !Instruction.ParamToBool(parameters[0], ref generateError)))
            {
                expression.Context.Errors.Add("Syntax Error: use Untangle(bool generateError = false).");
            }

            Untangle(generateError);
        }

        /// <summary>
        /// Repeats crossing detection and node movement until no crossing pairs remain or 100
        /// iterations pass, with extra settling every fourth iteration. A result message is always
        /// added; an error is added only when crossings remain and generateError is set.
        /// </summary>
        public virtual void Untangle(bool generateError)
        {
            HandleMessage(Message.ExpressionViewBeginMovingNodes);

            // Settles the layout before the first count, so crossings are measured on a stable
            // arrangement.
            DoLayout(10, 0.05f);

            int iterations = 0;
            bool untangled = false;

            while (!untangled && iterations < 100)
            {
                int count = 0;

                for (int index = 0; index < expression.Symbols.Count; ++index)
                {
                    entities[index].HandleMessage(Message.ExpressionViewClearMagnets);
                }

                // Pairs each edge only with earlier edges, so every unordered pair is tested once.
                // Both edges of a crossing pair get magnets applied.
                for (int index = 1; index < expression.Symbols.Count; ++index)
                {
                    if (expression.Symbols[index].IsEdge())
                    {
                        for (int index2 = 0; index2 < index; ++index2)
                        {
                            if (expression.Symbols[index2].IsEdge() && AreEntangled(expression.Symbols[index], expression.Symbols[index2]))
                            {
                                entities[index].HandleMessage(Message.ExpressionViewApplyMagnets);
                                entities[index2].HandleMessage(Message.ExpressionViewApplyMagnets);

                                ++count;
                            }
                        }
                    }
                }

                for (int index = 0; index < expression.Symbols.Count; ++index)
                {
                    entities[index].HandleMessage(Message.ExpressionViewMoveNodes);
                }

                DoLayout(1, 0);

                ++iterations;

                // A pass that finds no crossings ends the loop, so an already untangled graph
                // reports 1 iteration.
                if (count == 0)
                    untangled = true;

                if (iterations % 4 == 0)
                    DoLayout(10, 0.05f);
            }

            if (!untangled && generateError)
            {
                Expression.Context.Errors.Add("Untangling stopped after " + iterations + " iteration(s)");
            }

            Expression.Context.Results.Add("Untangling stopped after " + iterations + " iteration(s)");

            DoLayout(10, 0.05f);

            HandleMessage(Message.ExpressionViewEndMovingNodes);
        }

        /// <summary>
        /// Rotates all node entities about Center so the node farthest from Center lies at the
        /// given angle in degrees. Nothing happens when every node sits on Center or there are no
        /// nodes.
        /// </summary>
        public void AlignLongestAxis(float angle)
        {
            Vector2 longestAxis = new Vector2();

            for (int index = 0; index < Expression.Symbols.Count; ++index)
            {
                Symbol symbol = expression.Symbols[index];

                if (symbol.IsEdge())
                    continue;

                Vector2 delta = entities[index].Position - Center;

                if (delta.LengthSquared() > longestAxis.LengthSquared())
                    longestAxis = delta;
            }

            if (longestAxis.LengthSquared() == 0)
                return;

            // Degrees to radians, then minus the current angle of the longest axis, gives the
            // rotation to apply.
            angle *= MathHelper.Pi / 180f;

            angle -= PhantomUtils.Angle(longestAxis);

            for (int index = 0; index < Expression.Symbols.Count; ++index)
            {
                Symbol symbol = expression.Symbols[index];

                if (symbol.IsEdge())
                    continue;

                Vector2 delta = entities[index].Position - Center;

                delta = PhantomUtils.RotateBy(delta, angle);

                entities[index].Position = Center + delta;
            }

            // One layout step lets the entities respond to the new positions.
            DoLayout(1, 0);
        }

        /// <summary>
        /// In pass 1, draws a named view's frame and title, then the hover tooltip when members are
        /// shown.
        /// </summary>
        public override void Render(RenderInfo info)
        {
            base.Render(info);

            if (info.Pass == 1)
            {
                if (Name != "")
                {
                    info.Canvas.StrokeColor = Active ? colorActive : colorInactive;
                    info.Canvas.LineWidth = 2;
                    // Inset by 2 so the 2-wide frame stays inside the bounds.
                    info.Canvas.StrokeRect(Center, new Vector2(Bounds.Width * 0.5f - 2, Bounds.Height * 0.5f - 2), 0);

                    info.Batch.DrawString(Font, Name, new Vector2(Bounds.Left + 4, Bounds.Top + 4), info.Canvas.StrokeColor);
                }

                if (Active && Expression != null && !Expression.IsAlphabet && Expression.Context.ShowMembers)
                {
                    if (hovering != null)
                    {
                        // Width is the widest of the label and member strings; height is one line
                        // for the label plus one per member.
                        Vector2 size = new Vector2(Font.MeasureString(hovering.Label).X, Font.LineSpacing);
                        for (int index = 0; index < hovering.Members.Count; ++index)
                        {
                            size.X = Math.Max(size.X, Font.MeasureString(hovering.Members[index].ToString()).X);
                            size.Y += Font.LineSpacing;
                        }

                        if (size.X > 0)
                        {
                            // The tooltip starts 30 units right of the hovered point. If it would
                            // cross the right edge it moves left by its width plus 60, ending 30
                            // left of the point; if it would cross the bottom it moves up by its
                            // height.
                            Vector2 position = hoveringPosition + new Vector2(30, 0);
                            if (position.X + size.X > bounds.Right)
                                position.X -= (size.X + 60);

                            if (position.Y + size.Y > bounds.Bottom)
                                position.Y -= size.Y;

                            // Adds 5 units of padding on each side, then text starts at that
                            // padding.
                            size.X += 10;
                            size.Y += 10;

                            info.Canvas.FillColor = Color.Black;
                            info.Canvas.FillColor.A = 192;
                            info.Canvas.FillRect(position + size * 0.5f, size * 0.5f, 0);
                            info.Canvas.StrokeColor = Color.Black;
                            info.Canvas.LineWidth = 1;
                            info.Canvas.StrokeRect(position + size * 0.5f, size * 0.5f, 0);

                            position.X += 5;
                            position.Y += 5;

                            info.Batch.DrawString(Font, hovering.Label, position, Color.White);
                            position.Y += Font.LineSpacing;

                            for (int index = 0; index < hovering.Members.Count; ++index)
                            {
                                info.Batch.DrawString(Font, hovering.Members[index].ToString(), position, Color.White);
                                position.Y += Font.LineSpacing;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every selected entity gets Deselect before the list is emptied.
        /// </summary>
        protected void ClearSelected()
        {
            for (int index = Selected.Count - 1; index >= 0; index--)
            {
                Selected[index].HandleMessage(Message.Deselect);
                Selected.RemoveAt(index);
            }
        }

        public SymbolEntity GetEntityAt(Vector2 position, bool SelectContained)
        {
            return GetEntityAt(position, SelectContained, null);
        }

        /// <summary>
        /// Searches from the last entity back and returns the first hit within 5 units, skipping
        /// exclude. Entities with a shape are tested against it. Entities without one are tested
        /// against their edge line, and containment edges are never picked.
        /// </summary>
        public SymbolEntity GetEntityAt(Vector2 position, bool SelectContained, SymbolEntity exclude)
        {
            for (int index = entities.Count - 1; index >= 0; index--)
            {
                if (entities[index] != exclude)
                {
                    if (entities[index].Shape != null)
                    {
                        if (entities[index].Shape.DistanceTo(position).LengthSquared() < 5 * 5)
                        {
                            SymbolEntity result = entities[index];
                            // Outside rules and unless contained symbols are wanted, a hit climbs
                            // to the outermost container. It stops at a container whose entity is
                            // the current result.
                            if (!InRule && !SelectContained)
                            {
                                while (result.Symbol.Container != null && result.Symbol.Container.Entity != result)
                                    result = result.Symbol.Container.Entity;
                            }

                            return result;
                        }
                    }

                    if (entities[index].Shape == null)
                    {
                        EdgeRenderer renderer = entities[index].GetComponentByType<EdgeRenderer>();
                        if (renderer != null && entities[index].Symbol.Type != SymbolType.ContainmentEdge)
                        {
                            Vector2 delta = position - PhantomUtils.ClosestPointOnLine(renderer.StartPos, renderer.EndPos, position);
                            if (delta.LengthSquared() < 5 * 5)
                            {
                                return entities[index];
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Stores the press relative to Center. A tile map takes the press entirely. Otherwise a
        /// plain click replaces the selection, and shift adds to it.
        /// </summary>
        public virtual void MouseDown(Vector2 position, bool shift, bool control)
        {
            mousePosition = position - Center;
            mouseDownPosition = mousePosition;
            moving = false;

            if (tileMapRenderer != null)
            {
                tileMapRenderer.MouseDown(mousePosition, shift, control, -1);
                return;
            }

            if (!shift)
            {
                ClearSelected();
            }

            // This local hovering is the clicked entity and does not touch the hover field.
            SymbolEntity hovering = GetEntityAt(position, false);
            if (hovering != null)
            {
                // Appended without a duplicate check, so shift-clicking a selected entity lists it
                // twice.
                Selected.Add(hovering);

                for (int index = 0; index < Selected.Count; ++index)
                {
                    // Every selected entity, not only the new one, receives the press position, so
                    // all of them can be dragged together.
                    Selected[index].HandleMessage(Message.SymbolEntityMouseContains, position);
                }

                hovering.HandleMessage(Message.MouseDown, position);
            }
        }

        /// <summary>
        /// Adds every entity whose symbol has this index to the selection, without clearing the
        /// selection first, and simulates a press at its position.
        /// </summary>
        public void TrySelect(int index)
        {
            for (int i = 0; i < entities.Count; ++i)
            {
                SymbolEntity e = entities[i];

                if (e != null && e.Symbol.Index == index)
                {
                    Selected.Add(e);
                    e.HandleMessage(Message.MouseDown, e.Position);
                }
            }
        }

        /// <summary>
        /// With a tile map, the pointer is forwarded and the hovered tile is computed. With the
        /// button held, a drag starts after 5 units and moves the selected nodes. Otherwise the
        /// hover symbol is updated for the tooltip.
        /// </summary>
        public virtual void MouseMove(Vector2 position, bool shift, bool control, bool button)
        {
            mousePosition = position - Center;

            if (tileMapRenderer != null)
            {
                tileMapRenderer.MouseMove(mousePosition, shift, control, button, -1);

                hovering = tileMapRenderer.GetSymbolAt(mousePosition);
                if (hovering != null)
                {
                    // Top-left corner of the hovered tile. Example: width 4, height 3, index 6,
                    // tile size 20: column 2 gives 0 and row 1 gives -10, relative to Center.
                    hoveringPosition.X = Center.X + (hovering.Index % Expression.Width - Expression.Width * 0.5f) * tileMapRenderer.TileSize;
                    hoveringPosition.Y = Center.Y + (hovering.Index / Expression.Width - Expression.Height * 0.5f) * tileMapRenderer.TileSize;
                }

                return;
            }

            if (button)
            {
                if (!moving)
                {
                    if ((mouseDownPosition - mousePosition).LengthSquared() > 5 * 5)
                        moving = true;
                }

                if (moving)
                {
                    // Only nodes are dragged; selected edges are left alone.
                    for (int index = Selected.Count - 1; index >= 0; --index)
                    {
                        if (!Selected[index].Symbol.IsEdge())
                        {
                            Selected[index].HandleMessage(Message.DragTo, position);
                        }
                    }

                    hovering = null;
                    return;
                }
            }
            else if(Expression != null && Expression.Context.ShowMembers)
            {
                // Contained symbols are hit directly here, so the tooltip can show inner symbols.
                SymbolEntity entity = GetEntityAt(position, true);
                if (entity != null)
                {
                    hovering = entity.Symbol;
                    hoveringPosition = entity.Position;
                }
                else
                {
                    hovering = null;
                }
            }
            else
                hovering = null;
        }

        /// <summary>
        /// String symbols snap back into their columns after a drag, and every entity refreshes its
        /// mover.
        /// </summary>
        public virtual void MouseUp()
        {
            if (Expression != null && Expression.Type == ExpressionType.String)
            {
                DoStringLayout();
            }

            foreach (Entity entity in entities)
                entity.HandleMessage(Message.SymbolEntityUpdateMover);
        }

        /// <summary>
        /// Every message reaches the tile map renderer first. SymbolEntityUpdateMover is also
        /// passed to each entity before the base handling.
        /// </summary>
        public override void HandleMessage(Message message)
        {
            if (tileMapRenderer != null)
                tileMapRenderer.HandleMessage(message);

            switch (message.Type)
            {
                case Message.SymbolEntityUpdateMover:
                    foreach (Entity entity in entities)
                        entity.HandleMessage(message);
                    break;
            }

            base.HandleMessage(message);
        }

        /// <summary>
        /// While a tile map is shown, the selection queries below answer from its renderer instead
        /// of Selected.
        /// </summary>
        public int CountSelectedSymbols()
        {
            if (tileMapRenderer != null)
                return tileMapRenderer.SelectedCount;

            return Selected.Count;
        }

        /// <summary>
        /// Returns -1 when nothing is selected.
        /// </summary>
        public int GetFirstSelectedIndex()
        {
            if (tileMapRenderer != null)
                return tileMapRenderer.GetLastSelectedIndex();

            if (Selected.Count > 0)
                return Selected[0].Symbol.Index;

            return -1;
        }

        /// <summary>
        /// Returns null when nothing is selected.
        /// </summary>
        public Symbol GetLastSelectedSymbol()
        {
            if (tileMapRenderer != null)
                return tileMapRenderer.GetLastSelectedSymbol();

            if (Selected.Count > 0)
                return Selected[Selected.Count - 1].Symbol;

            return null;
        }

        /// <summary>
        /// Symbol indices in selection order, which is click order.
        /// </summary>
        public int[] GetSelectedIndexList()
        {
            if (tileMapRenderer != null)
                return tileMapRenderer.GetSelectedIndexList();

            int[] list = new int[Selected.Count];

            for (int index = 0; index < Selected.Count; ++index)
            {
                Symbol symbol = Selected[index].Symbol;
                list[index] = symbol.Index;
            }

            return list;
        }
    }
}
