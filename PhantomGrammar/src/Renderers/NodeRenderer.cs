/*
 * Keeps one graph node's entity sized, moving and drawn, as a component that reads its look and
 * forces from the alphabet node. SetAppearance fills the shape, size, width and gravity fields,
 * CreateShape turns them into a collision component, and SetScale messages rebuild that component
 * at a new scale. Update adds the pulls to the mover's velocity each frame, while Timestep
 * messages move the position directly, both toward the center that SetBounds messages set. Render
 * looks up the node's module and colors the node by its state, RenderNode draws the shape, labels
 * and contained symbols, and GetSVG writes the same shape and labels as SVG. The module field is
 * filled only by Render, so ApplyVertices, RenderNode and GetSVG use the module found by the
 * latest pass-0 render.
 */
namespace PhantomGrammar.Renderers
{
    using System;
    using System.Linq;
    using Phantom.Core;
    using Phantom.Graphics;
    using Phantom.Misc;
    using Phantom.Shapes;
    using PhantomGrammar.Editors;
    using PhantomGrammar.GrammarCore;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// A renderer for nodes
    /// </summary>
    public class NodeRenderer : BaseSymbolRenderer, ISVGRenderable
    {
        /// <summary>
        /// The scale of the rendered node
        /// </summary>
        private float scale = 1;

        /// <summary>
        /// The shape of the node
        /// </summary> 
        private Shape shape;

        /// <summary>
        /// The size of the node
        /// </summary>
        private float size;

        /// <summary>
        /// The width of a node, only used for non-circular nodes
        /// </summary>
        private float width;

        /// <summary>
        /// Center of the Node
        /// </summary>
        private Vector2 center;

        /// <summary>
        /// The gravity the node is subject to
        /// </summary>
        private Vector2 gravity;

        /// <summary>
        /// The center pull gravity
        /// </summary>
        private float gravityC;

        /// <summary>
        /// The horizontal pull towards the center of this node
        /// </summary>
        private float gravityCX;

        /// <summary>
        /// The vertical pull towards the center of this node
        /// </summary>
        private float gravityCY;

        /// <summary>
        /// The module attached to this node
        /// </summary>
        private Module module;
            
        /// <summary>
        /// Initializes a new instance of the <see cref="NodeRenderer" /> class.
        /// </summary>
        /// <param name="alphabet">The alphabet.</param>
        /// <param name="center">The center of the node.</param>
        /// <param name="view">The view.</param>
        /// <param name="inRule">if set to <c>true</c> the renderer will do fancy rule-style renders.</param>
        public NodeRenderer(Expression alphabet, Vector2 center, ExpressionView view, bool inRule)
            : base(alphabet, view, inRule)
        {
            // The center is the point every gravity pull aims at, and the origin that vertex
            // coordinates are measured from; SetBounds messages replace it later.
            this.center = center;
        }

        /// <summary>
        /// Sets the appearance.
        /// </summary>
        protected override void SetAppearance()
        {
            // Every gravity value falls back to 0, and a zero value switches that pull off both in
            // Update and on Timestep.
            base.SetAppearance();

            // Apply gravity if applicable
            gravity = new Vector2();
            // The plain gravity vector is a constant push, gravityC pulls along the straight line
            // to the center, and gravityCX and gravityCY pull on one axis each with a fixed
            // strength.
            gravity.X = this.GetMemberValue<float>("gravityX", this.alphabetNode, 0);
            gravity.Y = this.GetMemberValue<float>("gravityY", this.alphabetNode, 0);
            this.gravityC = this.GetMemberValue<float>("gravityC", this.alphabetNode, 0);
            this.gravityCX = this.GetMemberValue<float>("gravityCX", this.alphabetNode, 0);
            this.gravityCY = this.GetMemberValue<float>("gravityCY", this.alphabetNode, 0);

            // Assign shape
            string val = this.GetMemberValue<string>("shape", this.alphabetNode, "circle").ToLower();
            // The shape name is lowercased, so "Circle" and "CIRCLE" both match; any unknown name
            // falls through to a circle. In every branch a missing or non-positive size is
            // replaced, so size is always positive afterwards, for example a size of -5 becomes
            // DEFAULT_NODE_SIZE.
            switch (val)
            {
                // A circle uses size as its diameter; width is not set here, since circles never
                // read it.
                case "circle":
                    this.shape = Shape.Circle;
                    this.size = this.GetMemberValue<float>("size", this.alphabetNode, GenerationModule.DEFAULT_NODE_SIZE);
                    if (this.size <= 0)
                    {
                        this.size = GenerationModule.DEFAULT_NODE_SIZE;
                    }

                    break;
                case "square":
                    this.shape = Shape.Square;
                    this.size = this.GetMemberValue<float>("size", this.alphabetNode, GenerationModule.DEFAULT_NODE_SIZE);
                    if (this.size <= 0)
                    {
                        this.size = GenerationModule.DEFAULT_NODE_SIZE;
                    }

                    // Square and diamond copy size into width, because CreateShape, RenderNode and
                    // GetSVG take the horizontal half-extent from width and would otherwise draw a
                    // flat or stale box.
                    this.width = this.size;
                    break;
                // The diamond gets the same square extents; CreateShape turns its entity by a
                // quarter of pi to stand it on a corner.
                case "diamond":
                    this.shape = Shape.Diamond;
                    this.size = this.GetMemberValue<float>("size", this.alphabetNode, GenerationModule.DEFAULT_NODE_SIZE);
                    if (this.size <= 0)
                    {
                        this.size = GenerationModule.DEFAULT_NODE_SIZE;
                    }

                    this.width = this.size;
                    break;
                // A box reads width and height on their own, each falling back to 40 when missing
                // or non-positive, and keeps the height in size; a width of 80 with a height of 0
                // gives an 80 by 40 box.
                case "box":
                    this.shape = Shape.Box;
                    this.width = this.GetMemberValue<float>("width", this.alphabetNode, 40);
                    this.size = this.GetMemberValue<float>("height", this.alphabetNode, 40);
                    if (this.size <= 0)
                    {
                        this.size = 40;
                    }

                    if (this.width <= 0)
                    {
                        this.width = 40;
                    }

                    break;
                // Unknown shape names behave exactly like "circle".
                default:
                    this.shape = Shape.Circle;
                    this.size = this.GetMemberValue<float>("size", this.alphabetNode, GenerationModule.DEFAULT_NODE_SIZE);
                    if (this.size <= 0)
                    {
                        this.size = GenerationModule.DEFAULT_NODE_SIZE;
                    }

                    break;
            }
        }

        /// <summary>
        /// Called when the component is added to an entity.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);

            // The collision component is built from the fields SetAppearance filled, so those must
            // be set before the node is added to its entity.
            this.CreateShape();

            // Don't collide nodes that are contained in other nodes or part of rules
            this.Entity.Collidable = this.Entity.Symbol.Container == null 
                && !this.inRule 
                && (this.Entity.Symbol.ParentExpression == null || !this.Entity.Symbol.ParentExpression.IsAlphabet);
            // A node collides only when it has no container, is not drawn as part of a rule, and
            // has no parent expression or one that is not an alphabet; InitiateCollision follows
            // the same value, so a node that cannot be hit never starts a collision either.
            this.Entity.InitiateCollision = this.Entity.Collidable;
        }

        /// <summary>
        /// Creates the shape for this node.
        /// </summary>
        private void CreateShape()
        {
            // The old shape component is removed first, so that repeated calls from SetScale
            // replace the shape instead of stacking a second one.
            if (this.Entity.Shape != null)
            {
                this.Entity.RemoveComponent(this.Entity.Shape);
            }

            switch (this.shape)
            {
                case Shape.Circle:
                    // Circle takes a radius: a size of 40 at a scale of 0.5 gives a radius of 10.
                    this.Entity.AddComponent(new Circle(this.size * 0.5f * this.scale));
                    break;
                case Shape.Box:
                case Shape.Square:
                case Shape.Diamond:
                    // OABB takes half extents, so an 80 by 40 box at scale 1 gives (40, 20);
                    // squares and diamonds get equal halves because width equals size.
                    this.Entity.AddComponent(new OABB(new Vector2(this.width * 0.5f * this.scale, this.size * 0.5f * this.scale)));
                    if (this.shape == Shape.Diamond)
                    {
                        // A quarter of pi is 45 degrees, which turns the square into a diamond;
                        // RenderNode and GetSVG draw with this same orientation.
                        this.Entity.Orientation = (float)Math.PI * 0.25f;
                    }

                    break;
                default:
                    this.Entity.AddComponent(new Circle(this.size * 0.5f * this.scale));
                    break;
            }
        }

        /// <summary>
        /// Updates the node and applies its gravity.
        /// </summary>
        /// <param name="elapsed">The elapsed time.</param>
        public override void Update(float elapsed)
        {
            // Only free nodes and rule nodes are simulated; a node inside a container skips
            // base.Update entirely and is placed by its container's RenderContained instead.
            if (this.Entity.Symbol.Container == null || this.inRule)
            {
                // The position is read before base.Update moves the entity, so every pull below
                // aims from where the node stood at the start of the frame.
                Vector2 oldPosition = this.Entity.Position;

                // Update the entity
                base.Update(elapsed);

                // Apply gravity
                if (this.Entity.Mover != null)
                {
                    // The radial pull has the same strength at any distance: the direction is
                    // normalized and scaled by gravityC and elapsed, so with the center at (100,
                    // 0), the node at (0, 0), gravityC 50 and elapsed 0.02, the velocity gains (1,
                    // 0). A node exactly at the center is skipped, since a zero vector has no
                    // direction to normalize.
                    if (this.gravityC != 0)
                    {
                        Vector2 dir = this.center - oldPosition;
                        if (dir.X != 0 || dir.Y != 0)
                        {
                            dir.Normalize();
                            this.Entity.Mover.Velocity += dir * this.gravityC * elapsed;
                        }
                    }

                    // The axis pull only looks at the sign of the gap: with gravityCX 30 and
                    // elapsed 0.1 the X velocity gains 3 toward the center, and nothing changes
                    // when the node is already level with it.
                    if (this.gravityCX != 0)
                    {
                        float dir = this.center.X - oldPosition.X;
                        if (dir > 0)
                        {
                            this.Entity.Mover.Velocity.X += this.gravityCX * elapsed;
                        }

                        if (dir < 0)
                        {
                            this.Entity.Mover.Velocity.X -= this.gravityCX * elapsed;
                        }
                    }

                    if (this.gravityCY != 0)
                    {
                        float dir = this.center.Y - oldPosition.Y;
                        if (dir > 0)
                        {
                            this.Entity.Mover.Velocity.Y += this.gravityCY * elapsed;
                        }

                        if (dir < 0)
                        {
                            this.Entity.Mover.Velocity.Y -= this.gravityCY * elapsed;
                        }
                    }

                    // The constant gravity is added last and, like the pulls, is scaled by the
                    // elapsed time.
                    this.Entity.Mover.Velocity += this.gravity * elapsed;
                }
            }
        }
                
        /// <summary>
        /// Handles the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void HandleMessage(Message message)
        {
            // Each case handles its own message type, and base.HandleMessage still runs for every
            // message afterwards, including Timestep, which is never marked handled here.
            switch (message.Type)
            {
                case Message.MessageType.SetScale:
                    // The message data must be a boxed float, or the unboxing cast throws.
                    float val = (float)message.Data;

                    // Only update the shape of the new scale is different from the current one
                    if (val != this.scale)
                    {
                        // Scale the node
                        this.scale = val;
                        // After rebuilding the collision shape at the new scale, each connected
                        // input and output that has an entity is updated with zero elapsed time,
                        // so it runs one update without advancing time.
                        this.CreateShape();

                        // Update IO nodes
                        for (int i = 0; i < this.Entity.Symbol.Inputs.Count; i++)
                        {
                            if (this.Entity.Symbol.Inputs[i].Entity != null)
                            {
                                this.Entity.Symbol.Inputs[i].Entity.Update(0);
                            }
                        }

                        for (int i = 0; i < this.Entity.Symbol.Outputs.Count; i++)
                        {
                            if (this.Entity.Symbol.Outputs[i].Entity != null)
                            {
                                this.Entity.Symbol.Outputs[i].Entity.Update(0);
                            }
                        }
                    }

                    // The message is marked handled even when the scale did not change.
                    message.Handle();
                    break;
                case Message.MessageType.SetBounds:
                    // The new center is the midpoint of the bounds: a rectangle at (0, 0) sized
                    // 800 by 600 gives (400, 300).
                    Rectangle bounds = (Rectangle)message.Data;

                    // Set new center (where it is gravitating to)
                    this.center.X = bounds.Left + bounds.Width * 0.5f;
                    this.center.Y = bounds.Top + bounds.Height * 0.5f;

                    message.Handle();
                    break;
                case Message.MessageType.ApplyVertices:
                    // immediately align to the grid
                    if (this.Entity.Symbol.Container == null || this.inRule)
                    {
                        // Only the first vertex is written, relative to the center and rounded to
                        // whole units: a position of (412.6, 287.2) with the center at (400, 300)
                        // stores (13, -13). The module found in the latest render, if any, gets
                        // the same rounded position.
                        this.Entity.Symbol.Vertices[0].X = (float)Math.Round(this.Entity.Position.X - this.center.X);
                        this.Entity.Symbol.Vertices[0].Y = (float)Math.Round(this.Entity.Position.Y - this.center.Y);

                        if (this.module != null)
                        {
                            this.module.Position.X = (float)Math.Round(this.Entity.Position.X - this.center.X);
                            this.module.Position.Y = (float)Math.Round(this.Entity.Position.Y - this.center.Y);
                        }
                    }

                    message.Handle();
                    break;
                // Unlike Update, Timestep moves the position itself by the full strengths with no
                // elapsed factor, and it ignores the rule flag, so only the container check
                // decides.
                case Message.MessageType.Timestep:
                    // Move towards their new position if a new position is set.
                    // This is a bit of an overshot, but it does provide a nice fading in effect.
                    if (this.Entity.Symbol.Container == null)
                    {
                        bool pushed = false;

                        // The constant gravity vector is added whole on each Timestep.
                        if (this.gravity.LengthSquared() > 0)
                        {
                            this.Entity.Position += this.gravity;
                            pushed = true;
                        }

                        // Here the zero-length case is not skipped: the vector is only normalized
                        // when it has length, and a node exactly at the center adds a zero vector
                        // but still counts as pushed.
                        if (this.gravityC != 0)
                        {
                            Vector2 vec = this.center - this.Entity.Position;
                            if (vec.LengthSquared() > 0)
                            {
                                vec.Normalize();
                            }

                            vec = vec * this.gravityC;
                            this.Entity.Position += vec;
                            pushed = true;
                        }

                        // The axis steps match Update's sign rule, moving by gravityCX or
                        // gravityCY units; being level with the center moves nothing yet still
                        // counts as pushed.
                        if (this.gravityCX != 0)
                        {
                            float dir = this.center.X - this.Entity.Position.X;
                            if (dir > 0)
                            {
                                this.Entity.Position.X += this.gravityCX;
                            }

                            if (dir < 0)
                            {
                                this.Entity.Position.X -= this.gravityCX;
                            }

                            pushed = true;
                        }

                        if (this.gravityCY != 0)
                        {
                            float dir = this.center.Y - this.Entity.Position.Y;
                            if (dir > 0)
                            {
                                this.Entity.Position.Y += this.gravityCY;
                            }

                            if (dir < 0)
                            {
                                this.Entity.Position.Y -= this.gravityCY;
                            }

                            pushed = true;
                        }

                        // With no kind of pull configured, the node instead moves 60 units along X
                        // on each Timestep.
                        if (!pushed)
                        {
                            this.Entity.Position.X += 60;
                        }
                    }

                    break;
            }

            base.HandleMessage(message);
        }

        /// <summary>
        /// Render
        /// </summary>
        /// <param name="info">The render settings</param>
        public override void Render(RenderInfo info)
        {
            // The base renderer draws first; the node itself is drawn only in pass 0.
            base.Render(info);

            // Render the shape in the alphabet pass:
            if (info.Pass == 0)
            {
                // Alphabet symbols that are part of another symbol do not get rendered
                if (this.Entity.Symbol.Container != null && !this.inRule)
                {
                    return;
                }

                // Module check (a symbol outside an expression has none)
                this.module = this.Entity.Symbol.ParentExpression != null ? this.Entity.Symbol.ParentExpression.Context.Context.GetModule(this.Entity.Symbol) : null;
                // The module comes from the parent expression's context and stays null for a
                // symbol outside any expression; it is kept in the field for RenderNode,
                // ApplyVertices and GetSVG, and its name replaces the symbol's label.
                if (this.module != null)
                {
                    // Find out what label to display
                    this.Entity.Symbol.Label = this.module.Name;

                    // Color based on module state:
                    switch (this.module.State)
                    {
                        // Done shows green for a Check and lime otherwise; Editing and Executing
                        // show yellow; Matching and any state not listed show white; Waiting
                        // blends slate gray halfway toward black for a Check or toward white
                        // otherwise; Failed shows red with white strokes and text. Without a
                        // module, fill and color keep the values the base set.
                        case ModuleState.Done:
                            if (this.module is Check)
                            {
                                this.fill = Microsoft.Xna.Framework.Color.Green;
                                this.color = Microsoft.Xna.Framework.Color.Black;
                            }
                            else
                            {
                                this.fill = Microsoft.Xna.Framework.Color.Lime;
                                this.color = Microsoft.Xna.Framework.Color.Black;
                            }

                            break;
                        case ModuleState.Editing:
                        case ModuleState.Executing:
                            this.fill = Microsoft.Xna.Framework.Color.Yellow;
                            this.color = Microsoft.Xna.Framework.Color.Black;
                            break;
                        case ModuleState.Matching:
                        default:
                            this.fill = Microsoft.Xna.Framework.Color.White;
                            this.color = Microsoft.Xna.Framework.Color.Black;
                            break;
                        case ModuleState.Waiting:
                            if (this.module is Check)
                            {
                                this.fill = Microsoft.Xna.Framework.Color.Lerp(Microsoft.Xna.Framework.Color.SlateGray, Microsoft.Xna.Framework.Color.Black, 0.5f);
                                this.color = Microsoft.Xna.Framework.Color.Black;
                            }
                            else
                            {
                                this.fill = Microsoft.Xna.Framework.Color.Lerp(Microsoft.Xna.Framework.Color.SlateGray, Microsoft.Xna.Framework.Color.White, 0.5f);
                                this.color = Microsoft.Xna.Framework.Color.Black;
                            }

                            break;
                        case ModuleState.Failed:
                            this.fill = Microsoft.Xna.Framework.Color.Red;
                            this.color = Microsoft.Xna.Framework.Color.White;
                            break;
                    }
                }

                // The node is drawn at scale 1 here; contained symbols are drawn smaller by their
                // container through RenderContained.
                this.RenderNode(info, 1);
            }
        }

        /// <summary>
        /// Render the node
        /// </summary>
        /// <param name="info">The render info</param>
        /// <param name="scale">The scale</param>
        internal void RenderNode(RenderInfo info, float scale)
        {
            // Draw to the canvas
            switch (this.shape)
            {
                // RenderNode sizes everything from its scale parameter, not from the scale field.
                // A selected node first gets a white stroke 6 wide; the fill and the 2-wide stroke
                // drawn over it leave a white rim around the edge.
                case Shape.Circle:
                    if (this.selected)
                    {
                        info.Canvas.StrokeColor = Microsoft.Xna.Framework.Color.White;
                        info.Canvas.LineWidth = 6;
                        info.Canvas.StrokeCircle(this.Entity.Position, scale * this.size * 0.5f);
                    }

                    info.Canvas.FillColor = this.fill;
                    info.Canvas.FillCircle(this.Entity.Position, scale * this.size * 0.5f);

                    info.Canvas.StrokeColor = this.color;
                    info.Canvas.LineWidth = 2f;
                    info.Canvas.StrokeCircle(this.Entity.Position, scale * this.size * 0.5f);
                    break;
                case Shape.Square:
                case Shape.Box:
                case Shape.Diamond:
                    if (this.selected)
                    {
                        info.Canvas.StrokeColor = Microsoft.Xna.Framework.Color.White;
                        info.Canvas.LineWidth = 6;
                        // Rectangles take half extents and the entity's orientation, which is how
                        // a diamond comes out turned.
                        info.Canvas.StrokeRect(this.Entity.Position, new Vector2(scale * this.width * 0.5f, scale * this.size * 0.5f), this.Entity.Orientation);
                    }

                    info.Canvas.FillColor = this.fill;
                    info.Canvas.FillRect(this.Entity.Position, new Vector2(scale * this.width * 0.5f, scale * this.size * 0.5f), this.Entity.Orientation);

                    info.Canvas.StrokeColor = this.color;
                    info.Canvas.LineWidth = 2f;
                    info.Canvas.StrokeRect(this.Entity.Position, new Vector2(scale * this.width * 0.5f, scale * this.size * 0.5f), this.Entity.Orientation);
                    break;
            }

            // The label is the abbreviation or else the node symbol; inside a rule it gets the
            // ReplaceID in front, such as "2:a", or becomes just "2" when the symbol text is
            // empty. A module's name overrides all of these.
            string displayText = this.Abbreviation != null ? this.Abbreviation : this.nodeSymbol;

            if (this.inRule && displayText.Length > 0)
            {
                displayText = this.Entity.Symbol.ReplaceID.ToString() + ":" + displayText;
            }
            else if (this.inRule)
            {
                displayText = this.Entity.Symbol.ReplaceID.ToString();
            }

            if (this.module != null)
            {
                displayText = this.module.Name;
            }

            // The caption is read from the symbol itself; when the main label is empty, the
            // caption moves into it and is drawn centered instead of below the shape.
            string caption = this.Entity.Symbol.GetMemberValue<string>("caption", string.Empty);

            if (displayText == string.Empty && caption != string.Empty)
            {
                displayText = caption;
                caption = string.Empty;
            }

            // Draw text to the spritebatch
            if (displayText != string.Empty)
            {
                // With a module, the name goes below the shape, one RoughRadius plus 0.6 of a text
                // height down, drawn four times in the background color at diagonal one-pixel
                // offsets and then in black, which gives it an outline.
                Vector2 textSize = this.view.Font.MeasureString(displayText);

                if (this.module != null)
                {
                    // Outline
                    Vector2 pos = this.Entity.Position - (textSize * 0.5f);
                    pos.Y += this.Entity.Shape.RoughRadius + (textSize.Y * 0.6f);

                    info.Batch.DrawString(this.view.Font, displayText, pos + new Microsoft.Xna.Framework.Vector2(1, 1), GenerationSystem.BackgroundColor);
                    info.Batch.DrawString(this.view.Font, displayText, pos + new Microsoft.Xna.Framework.Vector2(-1, 1), GenerationSystem.BackgroundColor);
                    info.Batch.DrawString(this.view.Font, displayText, pos + new Microsoft.Xna.Framework.Vector2(-1, -1), GenerationSystem.BackgroundColor);
                    info.Batch.DrawString(this.view.Font, displayText, pos + new Microsoft.Xna.Framework.Vector2(1, -1), GenerationSystem.BackgroundColor);

                    info.Batch.DrawString(this.view.Font, displayText, pos, Microsoft.Xna.Framework.Color.Black);

                    // Write module state under icon
                    displayText = string.Empty;

                    // The center then shows the state: Done shows a Check's result if it has one,
                    // Executing, Editing and Matching show "...", Failed shows "X" or a Check's
                    // result, and Waiting shows a Check's result only once its TimeStamp is above
                    // 0.
                    switch (this.module.State)
                    {
                        case ModuleState.Done:
                            displayText = string.Empty;
                            if (this.module is Check && ((Check)this.module).Result != null)
                            {
                                displayText = ((Check)this.module).Result.ToString();
                            }

                            break;
                        case ModuleState.Executing:
                            displayText = "...";
                            break;
                        case ModuleState.Editing:
                            displayText = "...";
                            break;
                        case ModuleState.Failed:
                            displayText = "X";
                            if (this.module is Check)
                            {
                                displayText = ((Check)this.module).Result.ToString();
                            }

                            break;
                        case ModuleState.Matching:
                            displayText = "...";
                            break;
                        case ModuleState.Waiting:
                            displayText = string.Empty;

                            if (this.module is Check && this.module.TimeStamp > 0)
                            {
                                displayText = ((Check)this.module).Result.ToString();
                            }

                            break;
                    }

                    // A module holding the activation token gets a yellow dot with a black rim,
                    // placed slightly up and to the right of the node's center.
                    if (this.module.ActivationToken)
                    {
                        info.Canvas.FillColor = Microsoft.Xna.Framework.Color.Black;
                        info.Canvas.FillCircle(this.Entity.Position + new Vector2(3, -10), 8);
                        info.Canvas.FillColor = Microsoft.Xna.Framework.Color.Yellow;
                        info.Canvas.FillCircle(this.Entity.Position + new Vector2(3, -11), 6);
                    }

                    // The state text is measured again, because its length differs from the module
                    // name measured above.
                    textSize = this.view.Font.MeasureString(displayText);

                    pos = this.Entity.Position - (textSize * 0.5f);

                    info.Batch.DrawString(this.view.Font, displayText, pos, this.color);
                }
                else
                {
                    // Without a module, the label is centered on the node in the stroke color.
                    info.Batch.DrawString(this.view.Font, displayText, this.Entity.Position - (textSize * 0.5f), this.color);
                }
            }
                    
            // A caption that was not moved into the main label is drawn below the shape with the
            // same outline as a module name.
            if (caption != string.Empty)
            {
                Vector2 textSize = this.view.Font.MeasureString(caption);
                Vector2 pos = this.Entity.Position - (textSize * 0.5f);
                pos.Y += this.Entity.Shape.RoughRadius + (textSize.Y * 0.6f);

                // Outline
                info.Batch.DrawString(this.view.Font, caption, pos + new Microsoft.Xna.Framework.Vector2(1, 1), GenerationSystem.BackgroundColor);
                info.Batch.DrawString(this.view.Font, caption, pos + new Microsoft.Xna.Framework.Vector2(-1, 1), GenerationSystem.BackgroundColor);
                info.Batch.DrawString(this.view.Font, caption, pos + new Microsoft.Xna.Framework.Vector2(-1, -1), GenerationSystem.BackgroundColor);
                info.Batch.DrawString(this.view.Font, caption, pos + new Microsoft.Xna.Framework.Vector2(1, -1), GenerationSystem.BackgroundColor);

                info.Batch.DrawString(this.view.Font, caption, pos, Microsoft.Xna.Framework.Color.Black);
            }

            // Only a Node (in a rule) can actually contain a symbol to replace itself with
            if (!this.inRule && this.Entity.Symbol.Contains != null)
            {
                // Each contained symbol shrinks the child scale by 0.08 from 0.7, with 0.3 as the
                // floor: three children get 0.46, and five or more get 0.3.
                float offset = Math.Max(0.7f - (this.Entity.Symbol.Contains.Count * 0.08f), 0.3f);

                for (int i = 0; i < this.Entity.Symbol.Contains.Count; i++)
                {
                    if (i < this.Entity.Symbol.Contains.Count)
                    {
                        // The current scale goes in as the base scale and the shrunken one as the
                        // child's scale, so children of a scaled-down node shrink with it.
                        this.RenderContained(this.Entity.Position, i, this.Entity.Symbol.Contains.Count, this.Entity.Symbol.Contains[i], info, scale, scale * offset);
                    }
                }
            }
        }

        /// <summary>
        /// Does the mouse move.
        /// </summary>
        /// <param name="mouse">The mouse.</param>
        protected override void DoMouseMove(Vector2 mouse)
        {
            // After the base handles the move, each input and output entity gets a PositionChanged
            // message.
            base.DoMouseMove(mouse);

            // Update all input nodes
            if (this.Entity.Symbol.Inputs != null)
            {
                for (int i = 0; i < this.Entity.Symbol.Inputs.Count; i++)
                {
                    this.Entity.Symbol.Inputs[i].Entity.HandleMessage(Message.MessageType.PositionChanged, null);
                }
            }

            // Update all outut nodes
            if (this.Entity.Symbol.Outputs != null)
            {
                for (int i = 0; i < this.Entity.Symbol.Outputs.Count; i++)
                {
                    this.Entity.Symbol.Outputs[i].Entity.HandleMessage(Message.MessageType.PositionChanged, null);
                }
            }
        }

        /// <summary>
        /// Renders contained symbols
        /// </summary>
        /// <param name="position">The parent position</param>
        /// <param name="index">The index of the contained symbol</param>
        /// <param name="max">The total number of contained symbols</param>
        /// <param name="node">The contained symbol</param>
        /// <param name="info">The render info</param>
        /// <param name="baseScale">The base scale of the symbol</param>
        /// <param name="scale">The scale of the rendered symbol</param>
        private void RenderContained(Vector2 position, int index, int max, Symbol node, RenderInfo info, float baseScale, float scale)
        {
            // Calculate position
            Vector2 newPos = position;

            // Children are spread evenly over a full turn, starting a quarter turn back: with four
            // children, index 1 lands at a quarter turn minus a quarter turn, which is 0.
            float angle = (float)index / max;
            angle *= (float)Math.PI * 2;
            angle -= (float)Math.PI * 0.5f;

            // The distance from the parent's center is size times 0.6 times the gap between the
            // two scales: a size of 40, a base scale of 1 and a child scale of 0.46 give about
            // 12.96.
            newPos += PhantomUtils.FromAngle(angle) * this.size * ((baseScale * 0.6f) - (scale * 0.6f));

            // Children that are null or have no entity are skipped after their slot is computed,
            // so the remaining children keep their angles.
            if (node == null || node.Entity == null)
            {
                return;
            }

            // The child's first vertex is stored relative to this node's center and rounded, as
            // ApplyVertices does; the SetScale message resizes the child's collision shape, and
            // collision is turned off for it.
            node.Vertices[0].X = (float)Math.Round(newPos.X - this.center.X);
            node.Vertices[0].Y = (float)Math.Round(newPos.Y - this.center.Y);
            node.Entity.Position = newPos;
            node.Entity.HandleMessage(Message.MessageType.SetScale, scale);
            node.Entity.Collidable = false;

            // The child is drawn through its own RenderNode at the child scale, which also draws
            // any symbols it contains in turn.
            NodeRenderer renderer = node.Entity.GetComponentByType<NodeRenderer>();
            if (renderer != null)
            {
                renderer.RenderNode(info, scale);
            }
        }

        /// <summary>
        /// Node shape enum
        /// </summary>
        public enum Shape
        {
            /// <summary>
            /// Circular node
            /// </summary>
            Circle,

            /// <summary>
            /// Square node
            /// </summary>
            Square,

            /// <summary>
            /// Rectangular node
            /// </summary>
            Box,

            /// <summary>
            /// Diamond shaped node
            /// </summary>
            Diamond
        }

        /// <summary>
        /// Gets the SVG.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <returns>System.String.</returns>
        public string GetSVG(Microsoft.Xna.Framework.Vector2 offset)
        {
            // The SVG text for this node is built up in val and wrapped in a group at the end.
            string val = string.Empty;

            // World position becomes view position: subtract the view center, add half the view
            // size, then the offset. An entity at (500, 300) in an 800 by 600 view centered on
            // (400, 300) with no offset lands at (500, 300).
            Microsoft.Xna.Framework.Vector2 pos = offset + this.Entity.Position - this.view.Center + new Vector2(this.view.Bounds.Width / 2, this.view.Bounds.Height / 2);

            // Unlike RenderNode, the SVG uses the scale field, which follows the latest SetScale
            // message.
            if (this.shape == Shape.Circle)
            {
                val += "<circle " +
                            Utils.SVGUtils.CirclePositionToSVG(pos) + " " +
                            Utils.SVGUtils.PixelsToSVG(this.scale * this.size * 0.5f, "r") + " " +
                            Utils.SVGUtils.ColorToSVG(this.fill, "fill") + " " +
                            Utils.SVGUtils.ColorToSVG(this.color, "stroke") + " stroke-width=\"2\" />";
            }
            else
            {
                // Squares, boxes and diamonds as rendered: width by size, turned by the entity's orientation
                Vector2 half = new Vector2(this.scale * this.width * 0.5f, this.scale * this.size * 0.5f);
                // An SVG rect is placed by its top-left corner, so half the size is subtracted
                // from the center, then rotated about that center by the orientation in degrees,
                // written with the invariant culture so the decimal separator is always a dot; a
                // diamond gives "45.00".
                val += "<rect " +
                            Utils.SVGUtils.PositionToSVG(pos - half) + " " +
                            Utils.SVGUtils.SizeToSVG(half * 2) + " " +
                            Utils.SVGUtils.ColorToSVG(this.fill, "fill") + " " +
                            Utils.SVGUtils.ColorToSVG(this.color, "stroke") + " stroke-width=\"2\"" +
                            " transform=\"rotate(" + MathHelper.ToDegrees(this.Entity.Orientation).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + Utils.SVGUtils.PositionToSVGPath(pos) + ")\" />";
            }

            // The label follows the same rules as RenderNode, but module state, the activation
            // token and contained symbols are not exported; text is written at size 14 in the
            // stroke color.
            string displayText = this.Abbreviation != null ? this.Abbreviation : this.nodeSymbol;

            if (this.inRule && displayText.Length > 0)
            {
                displayText = this.Entity.Symbol.ReplaceID.ToString() + ":" + displayText;
            }
            else if (this.inRule)
            {
                displayText = this.Entity.Symbol.ReplaceID.ToString();
            }

            if (this.module != null)
            {
                displayText = this.module.Name;
            }

            string caption = this.Entity.Symbol.GetMemberValue<string>("caption", string.Empty);

            if (displayText == string.Empty && caption != string.Empty)
            {
                displayText = caption;
                caption = string.Empty;
            }

            // Draw text to the spritebatch
            if (displayText != string.Empty)
            {
                val += Utils.SVGUtils.TextToSVG(displayText, pos, 14, "center", this.color);
            }
                    
            if (caption != string.Empty)
            {
                // The caption sits one RoughRadius plus 8.4 units (0.6 of the text size 14) below
                // the center.
                pos.Y += (this.Entity.Shape.RoughRadius + (14 * 0.6f));
                val += Utils.SVGUtils.TextToSVG(caption, pos, 14, "center", this.color);
            }

            // Each node becomes one group element, indented by two spaces and ending with a
            // newline.
            val = "  <g>" + val + "</g>\n";

            return val;
        }
    }
}
